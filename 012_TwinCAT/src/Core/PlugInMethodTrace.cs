/*
 * Method trace that writes to CoreModule.TracePlugIn, either without a message or with a format
 * message and its arguments.
 */
namespace TwinCAT.Core
{
    using TwinCAT.Tracing;

    public class PlugInMethodTrace : MethodTrace2
    {
        public PlugInMethodTrace()
            : base(CoreModule.TracePlugIn, null, null)
        {
        }

        public PlugInMethodTrace(string message, params object[] args)
            : base(CoreModule.TracePlugIn, message, args)
        {
        }
    }
}
