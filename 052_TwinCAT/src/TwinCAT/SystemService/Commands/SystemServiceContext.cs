/*
 * Command context that hands commands a SystemServiceClass instance and a message service. Both
 * constructors store the service object, and they differ only in whether an undo flag is passed to
 * CommandContext; the property can replace it later. The message service is never assigned
 * directly: it is fetched from ServiceContainer on first read and cached.
 */
using TwinCAT.Core;
using TwinCAT.PlugInFramework;
using TwinCAT.Services;

namespace TwinCAT.SystemService.Commands
{
    public class SystemServiceContext : CommandContext
    {
        private SystemServiceClass systemService = null;
        private ISystemMessageService? messageService = null;

        public SystemServiceContext(SystemServiceClass systemServiceClass, bool undo) : base(undo)
        {
            this.systemService = systemServiceClass;
        }

        public SystemServiceContext(SystemServiceClass systemServiceClass) 
            : base()                          
        {
            this.systemService = systemServiceClass;
        }

        public SystemServiceClass SystemService
        {
            get
            {
                return this.systemService;
            }
            set
            {
                if (this.systemService != value)
                {
                    this.systemService = value;
                }
            }
        }

        public ISystemMessageService? MessageService
        {
            get
            {
                // A null lookup result is not cached, so each later read queries the container
                // again until a service is found.
                if(this.messageService == null)
                {
                    this.messageService = (ISystemMessageService?)ServiceContainer.GetService(typeof(ISystemMessageService));
                }

                return this.messageService;
            }
        }
    }
}
