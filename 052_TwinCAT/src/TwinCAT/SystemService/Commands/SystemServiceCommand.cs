using System;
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
    }
}
