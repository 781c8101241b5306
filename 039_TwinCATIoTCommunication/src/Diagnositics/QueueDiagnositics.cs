/*
 * Holds a file count and data size reported for a queue.
 */
namespace TwinCAT.IoT.Communication.Diagnositics
{
    public class QueueDiagnositics
    {
        public int FileCount { get; set; }
        public double DataSize { get; set; }
    }
}
