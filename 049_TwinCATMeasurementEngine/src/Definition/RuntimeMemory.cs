/*
 * Pairs two DataSize values in one plain value-type record.
 */
namespace TwinCAT.Measurement.Engine.Definition
{
    public struct RuntimeMemory
    {
        public DataSize RT;
        public DataSize OS;
    }
}
