namespace TwinCAT.SystemService.Commands
{
    using TwinCAT.Ams;
    using TwinCAT.Core;
    using TwinCAT.PlugInFramework;
    using TwinCAT.Utilities.Commands;
    using System;
    using System.Net;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Class SetAmsConfigurationCommand.
    /// </summary>
    /// <remarks>
    ///  Command that shuts down all ADS sessions, sets the router loopback endpoint
    ///  and restarts a running system service instance.
    /// </remarks>
    public class SetAmsConfigurationCommand : CommunicationServiceCommand
    {
        IPAddress _ip;
        int _port;

        /// <summary>
        /// Initializes a new instance of the <see cref="SetAmsConfigurationCommand" /> class.
        /// </summary>
        /// <param name="ip">The ip.</param>
        /// <param name="port">The port.</param>
        public SetAmsConfigurationCommand(IPAddress ip, System.Int32 port) : base("SetAmsConfigurationCommand", new CommandContext())
        {
            _ip = ip;
            _port = port;
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }


        /// <summary>
        /// Commands for asynchronous execution.
        /// </summary>
        /// <param name="progress">The progress.</param>
        /// <param name="cancel">The cancel.</param>
        protected override Task<bool> OnExecuteAsync(IProgressProvider progress, CancellationToken cancel)
        {
            // Runs synchronously, and the returned task is already complete.
            processCommand();
            return Task.FromResult(IsSucceeded);
        }


        /// <summary>
        /// Called when [execute].
        /// </summary>
        /// <param name="progress"></param>
        /// <returns></returns>
        protected override System.Boolean OnExecute(IProgressProvider progress)
        {
            // Applies the configuration, then defers to the base execution to produce the return
            // value.
            processCommand();
            return base.OnExecute(progress);
        }

        void processCommand()
        {
            //Close all sessions explicitly for forced termination
            this.GetSessions().Clear();

            //We must set the loopback endpoint immediately,
            //cause system service might want to communicate, 
            //after OnOkay/OnCancelled Eventhandler is called
            //so we set the endpoint here and
            //the dispatcher does not dispatch any other subcommands
            AmsConfiguration.RouterLoopbackEndPoint = new IPEndPoint(_ip, _port);
            // Restart an eventually running system service
            // based on new loopback configuration
            if (SingletonPlugIn<SystemServiceClass>.IsInstantiated)
            {
                // The running service is told it is about to disconnect, disposed and cleared
                // before a new one is created, so the new instance connects using the loopback
                // endpoint set above.
                SystemServiceClass sysService = SingletonPlugIn<SystemServiceClass>.Instance;
                if (sysService != null)
                {
                    sysService.BeforeDisconnect();
                    sysService.Dispose();
                    sysService.ClearInstance();
                    // GetInstanceOrThrow makes a fresh instance, so a failure to recreate the
                    // service raises instead of leaving no service.
                    sysService = SingletonPlugIn<SystemServiceClass>.GetInstanceOrThrow();
                }
            }

            // Success is only set if no step before it threw.
            SetSucceeded();
        }
    }
}
