#pragma warning disable IDE0090 // Vereinfachen von "new(...)" => necessary for tight coupling
#pragma warning restore IDE0090 // 'new' expression can be simplified
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ads.Configuration;
using TwinCAT.Core;
using TwinCAT.PlugInFramework;
using TwinCAT.Services;

namespace TwinCAT.SystemService.Commands
{
    /// <summary>
    /// Remove the Mqtt route configuration from the target configuration.
    /// </summary>
    public class RemoveMqttRouteCommand : SystemServiceCommand
    {
        /// <summary>
        /// The receiver of the route config
        /// </summary>
        protected IRoute dest;

        /// <summary>
        /// The Mqtt routes to remove.
        /// </summary>
        private IList<MqttConfig> _routeInfos;

        /// <summary>
        /// Replaced in the constructor by the communication service timeout and settable through
        /// Timeout. The shown execution path does not read it.
        /// </summary>
        private TimeSpan _timeout = TimeSpan.MaxValue;

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoveMqttRouteCommand" /> class.
        /// </summary>
        /// <param name="routes">MQTT routes to remove</param>
        /// <param name="destinationSystem">The destination system.</param>
        /// <param name="context">Context for command execution.</param>
        public RemoveMqttRouteCommand(IList<MqttConfig> routes, IRoute destinationSystem, SystemServiceContext context)
            : base(nameof(RemoveMqttRouteCommand), context)
        {
            _timeout = GetCommunicationService().CommunicationTimeout;

            dest = destinationSystem;
            // The list is stored as given, not copied, so changes made by the caller before
            // execution affect which routes are removed.
            _routeInfos = routes;
        }

        /// <summary>
        /// Gets the destination.
        /// </summary>
        /// <value>The destination.</value>
        public IRoute Destination => dest;

        /// <summary>
        /// Gets or sets the timeout.
        /// </summary>
        /// <value>The timeout.</value>
        public TimeSpan Timeout { get { return _timeout; } set { _timeout = value; } }

        /// <summary>
        /// Gets the Mqtt routes which will be removed.
        /// </summary>
        /// <value>The Mqtt route info.</value>
        public IList<MqttConfig> MqttRoutes => _routeInfos;

        /// <summary>
        /// Executes the command.
        /// </summary>
        /// <param name="progress">The progress callback. Can be <see langword="null"/>.</param>
        /// <param name="cancel">A cancellation token used to observe cancellation requests.</param>
        /// <returns>true or false</returns>
        protected async override Task<bool> OnExecuteAsync(IProgressProvider? progress, CancellationToken cancel)
        {
            try
            {
                // Reachability is enough for removal. Adding a route requires the target to be
                // online.
                if (!systemService.IsReachable(dest))
                {
                    throw new TargetNotConnectedException(dest.NetId);
                }

                SystemServiceModule.Trace.TraceInformation(Description);

                // Removal is all-or-nothing per call: if any listed route is missing, nothing is
                // removed and an ErrorException is thrown.
                var result = await AddMqttRouteCommand.removeMqttRouteAsync(dest, _routeInfos, Context, progress, cancel).ConfigureAwait(false);
                if (result.Succeeded())
                {
                    SetSucceeded();
                }
            }
            catch (Exception ex)
            {
                SystemServiceModule.Trace.TraceError(ex);
                throw;
            }
            finally
            {
                if (progress != null) progress.ProgressPercentage = 100;
            }

            return IsSucceeded;
        }
    }
}
