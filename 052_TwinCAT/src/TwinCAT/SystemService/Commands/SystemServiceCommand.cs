using System;
using TwinCAT.Ads;
using TwinCAT.Core;
using TwinCAT.Utilities.Commands;

namespace TwinCAT.SystemService.Commands
{
    /// <summary>
    /// Base of the commands that work through the local system service (<see cref="SystemServiceClass"/>),
    /// which their <see cref="SystemServiceContext"/> names.
    /// </summary>
    public abstract class SystemServiceCommand : CommunicationServiceCommand
    {
        /// <summary>
        /// The system service of the context.
        /// </summary>
        protected SystemServiceClass systemService;

        protected SystemServiceCommand(string name, SystemServiceContext context)
            : base(name, context ?? throw new ArgumentNullException(nameof(context)))
        {
            this.systemService = context.SystemService;
        }

        /// <summary>
        /// Gets the command's context.
        /// </summary>
        public new SystemServiceContext Context => (SystemServiceContext)base.Context;

        /// <summary>
        /// Gets the connection to the system service (port 10000) of <paramref name="netId"/>, creating a session owned by
        /// this command if there is none.
        /// </summary>
        protected AdsConnection GetSystemServiceConnection(AmsNetId netId)
        {
            var address = new AmsAddress(netId, AmsPort.SystemService);
            var sessions = GetSessions();
            if (!sessions.TryGetSession(address, out AdsSession session))
            {
                session = sessions.CreateSession(address, this);
            }
            return session.EnsureConnection();
        }
    }
}
