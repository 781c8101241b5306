using System;

namespace TwinCAT.Ams
{
    /// <summary>
    /// Dumps an ADS header as text (for tracing).
    /// </summary>
    public interface IAdsHeaderDump
    {
        string Dump();
    }
}
