namespace TwinCAT.Ads
{
    using System;

    /// <summary>
    /// Flags of a message of the ADS logger (port 100): its kind and how it was raised.
    /// </summary>
    [Flags]
    public enum LogMessageTypeFlags
    {
        None = 0,
        Hint = 0x1,
        Warning = 0x2,
        Error = 0x4,
        Log = 0x10,
        MsgBox = 0x20,
        Resource = 0x40,
        String = 0x80
    }
}
