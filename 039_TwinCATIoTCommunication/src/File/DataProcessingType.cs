/*
 * Selects whether file data is kept only on disk or loaded into memory.
 */
namespace TwinCAT.IoT.Communication.File
{
    public enum DataProcessingType
    {
        onlyOnDisk,
        inMemory,
    }
}
