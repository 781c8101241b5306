/*
 * Method trace that writes to CoreModule.TraceCommand, either without a message or with a format
 * message and its arguments.
 */
namespace TwinCAT.Core
{
    using TwinCAT.Tracing;

    public class CommandMethodTrace : MethodTrace2
    {
        public CommandMethodTrace() : base(CoreModule.TraceCommand, null, null)
        {
        }

        public CommandMethodTrace(string message, params object[] args)
            : base(CoreModule.TraceCommand, message, args)
        {
        }
    }
}
