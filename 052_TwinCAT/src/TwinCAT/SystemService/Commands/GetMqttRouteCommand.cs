using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ads.Configuration;
using TwinCAT.Core;
using TwinCAT.PlugInFramework;
using TwinCAT.Router.Commands;
using TwinCAT.Services;

namespace TwinCAT.SystemService.Commands
{
    /// <summary>
    /// Gets the Mqtt route configuration from the target.
    /// </summary>
    public class GetMqttRouteCommand : SystemServiceCommand
    {
        /// <summary>
        /// The receiver of the route config
        /// </summary>
        protected IRoute dest;

        /// <summary>
        /// All returned route infos as MQTT routes.
        /// </summary>
        private List<MqttConfig> _result;

        /// <summary>
        /// Replaced in the constructor by the communication service timeout. The read path shown
        /// does not use it.
        /// </summary>
        private TimeSpan _timeout = TimeSpan.MaxValue;

        /// <summary>
        /// Initializes a new instance of the <see cref="GetMqttRouteCommand" /> class.
        /// </summary>
        /// <param name="destinationSystem">The destination system.</param>
        /// <param name="context">Context for command execution.</param>
        public GetMqttRouteCommand(IRoute destinationSystem, SystemServiceContext context)
            : base(nameof(GetMqttRouteCommand), context)
        {
            _timeout = GetCommunicationService().CommunicationTimeout;

            dest = destinationSystem;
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
        /// Gets the Mqtt routes read from the target.
        /// </summary>
        /// <value>The Mqtt route info.</value>
        public IList<MqttConfig> Result => _result?.AsReadOnly();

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
                // Checks reachability by NetId, while the add and remove commands pass the whole
                // route.
                if (!systemService.IsReachable(dest.NetId))
                {
                    throw new TargetNotConnectedException(dest.NetId);
                }

                SystemServiceModule.Trace.TraceInformation(Description);

                // Includes both static and trusted-connection MQTT routes, in that order, possibly
                // with duplicates.
                _result = await AddMqttRouteCommand.getMqttRoutesAsync(dest, Context, progress, cancel);
                SetSucceeded();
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
