/*
 * Method trace that writes to CoreModule.Trace, either without a message or with a format message
 * and its arguments.
 */
namespace TwinCAT.Core
{
    using TwinCAT.Tracing;

    public class CoreMethodTrace : MethodTrace2
    {
        public CoreMethodTrace() : base(CoreModule.Trace, null, null)
        {
        }

        public CoreMethodTrace(string message, params object[] args)
            : base(CoreModule.Trace, message, args)
        {

        }
    }
}
