using Logging;

namespace TwinCAT.Analytics.StorageProvider.Logger
{
    // The halves of the ASPStorage_* log partials that take a stack and a prefix (ASP_Logging.LogStorage*).
    public partial class ASPStorage_Log
    {
        internal ASPStorage_Log(Severity severity, string msg, string prefix) : this(severity, msg, "", prefix: prefix) { }
    }

    public partial class ASPStorage_DebugLog
    {
        public ASPStorage_DebugLog(string msg, string stack, string prefix) : base(Severity.All, msg, stack, prefix: prefix) { }
    }

    public partial class ASPStorage_ErrorLog
    {
        public ASPStorage_ErrorLog(string msg, string stack, string prefix) : base(Severity.Error, msg, stack, prefix: prefix) { }
    }
}
