// Stand-in for the maker's Logging library (not served): called members only, written from the callers.
namespace Logging
{
    /// <summary>
    /// Severity of a log entry. The flags form trace levels (SetTraceLevel); the order of the values
    /// runs from the most verbose to the most severe, so loggers may also compare with &gt;=.
    /// Several spellings that the callers use stand for one value.
    /// </summary>
    [System.Flags]
    public enum Severity
    {
        Silent = 0,
        Undefined = Silent,
        Extended = 0x01,
        Verbose = 0x02,
        VERBOSE = Verbose,
        Debug = Verbose,
        DEBUG = Verbose,
        SilentDebug = Verbose,
        Information = 0x04,
        Info = Information,
        Informational = Information,
        NORMAL = Information,
        Notice = 0x08,
        Success = 0x10,
        Ok = Success,
        Warning = 0x20,
        Error = 0x40,
        eSeverity_Error = Error,
        UnhandledError = 0x80,
        Exception = UnhandledError,
        eSeverity_Emergency = UnhandledError,
        /// <summary>Every flag; entries logged with All pass only a trace level of All.</summary>
        All = 0xFF,
    }
}
