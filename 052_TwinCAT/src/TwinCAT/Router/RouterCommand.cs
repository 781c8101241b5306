using TwinCAT.Ads;
using TwinCAT.PlugInFramework;
using TwinCAT.SystemService;
using TwinCAT.Utilities.Commands;

namespace TwinCAT.Router
{
    /// <summary>
    /// Base of the commands that query an AMS router (port <see cref="AmsPort.Router"/>) of a system.
    /// </summary>
    public abstract class RouterCommand : CommunicationServiceCommand
    {
        protected RouterCommand(string name, RouterCommandContext context)
            : base(name, context)
        {
        }

        /// <summary>
        /// Gets the local system service.
        /// </summary>
        protected SystemServiceClass GetSystemService() => SingletonPlugIn<SystemServiceClass>.GetInstanceOrThrow();

        /// <summary>
        /// Gets whether the local system service (port 10000) does not answer, as on a system that
        /// runs the router alone; routes can then not be looked up.
        /// </summary>
        protected bool Port10000NotActive => !GetSystemService().IsOnline();
    }
}
