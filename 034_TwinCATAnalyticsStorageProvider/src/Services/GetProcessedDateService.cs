/*
 * Service that takes the storage provider instance server, a rule engine instance and the rule
 * engine pipeline list. Its Execute ignores the incoming bytes and only writes a service error to
 * the log on a background task.
 */
using TwinCAT.Analytics.StorageProvider.Communication.Server;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.RuleEngine;

namespace TwinCAT.Analytics.StorageProvider.Services
{
    internal class GetProcessedDateService : IFunctionService
    {
        #region ctl

        internal GetProcessedDateService(
            ITcAlyStorageProviderInstanceServer instanceServer,
            IRuleEngineInstance instance,
            RuleEnginePipelineList ruleEnginePipelines
            ) 
        {
            _InstanceServer = instanceServer;
            _Instance = instance;
            _RuleEnginePipelines = ruleEnginePipelines;
        }

        #endregion //ctl

        #region prop

        #region srv

        private ITcAlyStorageProviderInstanceServer _InstanceServer { get; }

        #endregion //srv

        #region rule

        private IRuleEngineInstance _Instance { get; }

        private RuleEnginePipelineList _RuleEnginePipelines { get; }

        #endregion //rule

        #endregion //prop

        #region met

        /// <summary>
        /// The data argument is not decoded; the returned task completes once the log entry is
        /// written.
        /// </summary>
        public Task Execute(byte[] data)
        {
            return Task.Run(() =>
            {
                try
                {
                    ASP_Logging.LogServiceError("GetProcessedData-Service not implemented yet", "");
                }
                catch (Exception ex)
                {
                    // Reached only if the logging call itself throws; the message is prefixed with
                    // the action name and carries the stack trace.
                    ASP_Logging.LogServiceError($"GetProcessedData-Action failed: {ex.Message}", ex.StackTrace);
                }
            });
        }

        #endregion //met
    }
}
