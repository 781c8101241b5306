/*
 * Defines the bit flags that name each storage check stage and the status values a stage reports;
 * stages send their flag as a ulong with every status message.
 */
namespace TwinCAT.Analytics.StorageProvider.StorageCheck
{
    /// <summary>
    /// Each stage has its own bit, so stages can be OR-ed into one UInt64 mask; None is 0.
    /// </summary>
    [Flags]
    public enum CheckStages : UInt64
    {
        None = 0,
        Ping = 0x1,
        Connect = 0x2,
        Disconnect = 0x4,
        DatabaseWrite = 0x8,
        DatabaseRead = 0x10,
        DatabaseDelete = 0x20,
        PathLength = 0x40,
        PathExistance = 0x80,
        HasWritePermission = 0x100,
        LookForExistingData = 0x200,
        LookForBaseTables = 0x400
    }

    /// <summary>
    /// A store's state is cast through int into this enum, so the order of members matters.
    /// </summary>
    public enum StorageCheckStatus
    {
        None,
        Initializing,
        Pending,
        Successfull,
        Error,
        Failed,
        Fatal,
        Timedout,
        Warning,
        Skipped,
        Done,
        Checking
    }
}
