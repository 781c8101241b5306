/*
 * Binds MethodTrace2 to SystemServiceModule.Trace so callers pass only a message and arguments.
 */
using TwinCAT;
using TwinCAT.Tracing;

namespace TwinCAT.SystemService
{
	internal class SystemServiceMethodTrace : MethodTrace2
	{
		internal SystemServiceMethodTrace(string message = null, params object[] args) : base(SystemServiceModule.Trace, message, args)
		{
		}
	}
}
