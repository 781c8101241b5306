namespace TwinCAT.Analytics.StorageProvider.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using TwinCAT.Analytics.StorageProvider.Communication.Client;
    using TwinCAT.Analytics.StorageProvider.Communication.Server;
    using TwinCAT.Analytics.StorageProvider.Logger;
    using TwinCAT.Analytics.StorageProvider.Payload.Desc;
    using TwinCAT.Analytics.StorageProvider.RuleEngine;
    using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;
    using TwinCAT.IoT.Definition;

    /// <summary>
    /// Service for providing RuleEngine-Pipeline description to TwinCAT "IoT and Cloud" Services
    /// </summary>
    class RuleEnginePipelineDescService : IProviderService
    {
        /// <summary>
        /// The Instance for accessing RuleEngine
        /// </summary>
        private IRuleEngineInstance _InstanceRuleEngine;

        /// <summary>
        /// Activated RuleEngine-Pipelines
        /// </summary>
        private RuleEnginePipelineList _RuleEnginePipelines;

        /// <summary>
        /// Is already disposed
        /// </summary>
        private bool _disposed = false;

        // ###############################################################################################
        // Properties
        // ###############################################################################################
        /// <summary>
        /// Server-Side-Instance
        /// </summary>
        private ITcAlyStorageProviderInstanceServer InstanceServer { get; }

        // ###############################################################################################
        // Events
        // ###############################################################################################
        /// <summary>
        /// Describes an error in this provider
        /// </summary>
        public event EventHandler<Server.Services.Helper.ProviderErrorEventArgs> ProviderError;

        // ###############################################################################################
        // Constructor
        // ###############################################################################################
        /// <summary>
        /// Constructor
        /// </summary>
        internal RuleEnginePipelineDescService(ITcAlyStorageProviderInstanceServer instanceServer, IRuleEngineInstance instanceRuleEngine, RuleEnginePipelineList ruleEnginePipelines)
        {
            // Null is accepted for both the server instance and the rule engine, but only the rule
            // engine is checked before use here. When it is null, rule-state events are never
            // wired.
            InstanceServer = instanceServer;
            _InstanceRuleEngine = instanceRuleEngine;
            if (_InstanceRuleEngine != null)
            {
                _InstanceRuleEngine.RuleStateChangedEvent += _InstanceRuleEngine_RuleEngineEvent;
            }
            // The pipeline list must not be null, because the subscriptions below dereference it.
            _RuleEnginePipelines = ruleEnginePipelines;
            // Only items added after construction get a StatusChanged subscription. Items already
            // in the list are published only through Reload.
            _RuleEnginePipelines.ItemAdded += _RuleRecordingList_ItemListChanged;
            _RuleEnginePipelines.ItemRemoved += _RuleRecordingList_ListItemRemoved;
        }

        // ###############################################################################################
        // Protected Methods
        // ###############################################################################################
        /// <summary>
        /// Raises the ProviderError event
        /// </summary>
        /// <remarks>This post does not check in 'e' is null!</remarks>
        protected void OnProviderError(Server.Services.Helper.ProviderErrorEventArgs e)
        {
            this.ProviderError?.Invoke(this, e);
        }

        // ###############################################################################################
        // Private Methods
        // ###############################################################################################

        /// <summary>
        /// when item added to the pipeline list
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _RuleRecordingList_ItemListChanged(object sender, RuleEnginePipelineItem e)
        {
            //send new desc if new item added
            _SendNewDesc(e);
            //subscribe to status changed event
            e.StatusChanged += _RecordingItem_StatusChanged;
        }

        /// <summary>
        /// whenn item removed from the pipeline list
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _RuleRecordingList_ListItemRemoved(object sender, RuleEnginePipelineItem e)
        {
            //cleanup pipeline desc if it is removed from recordings
            try
            {
                // RemoveItem has already dropped the item from Items when this runs. The clear is
                // attempted before unsubscribing, and failures are only logged.
                var res = this.InstanceServer.ClearPipelineDesc(e.RuleEnginePipeline);

                if (res != 0)
                {
                    ASP_Logging.LogServerError($"RuleEnginePipelineDescService: ClearPipelineDesc failed with result={res}, Pipeline={e.RuleEnginePipeline}");
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerError("TwinCAT Analytics StorageProvider: Error while removing RuleEngine-Pipeline description: " + ex.Message, ex.StackTrace);
            }
            //unsubscribe from status changed event
            e.StatusChanged -= _RecordingItem_StatusChanged;
        }
        /// <summary>
        /// handler that is fired when the recording item status has changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _RecordingItem_StatusChanged(object sender, EventArgs e)
        {
            //send new recording desc
            RuleEnginePipelineItem s = sender as RuleEnginePipelineItem;
            //only post when sender is not null - although it should, be never be null!
            if (s != null)
            {
                _SendNewDesc(s);
            }
        }
        /// <summary>
        /// Eventhandler for the state transitions
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _InstanceRuleEngine_RuleEngineEvent(object sender, RuleEngineStateEvent e)
        {
            // Only the first pipeline listing the rule ID in list order is republished. A rule ID
            // that belongs to no pipeline causes no send.
            var recordingItem = _RuleEnginePipelines.Items.FirstOrDefault(a => a.FullRuleIDs.Contains(e.FullRuleID));
            if (recordingItem != null)
            {
                //send new pipeline desc
                _SendNewDesc(recordingItem);
            }
        }
        /// <summary>
        /// Send a new Recording description
        /// </summary>
        /// <param name="recordingItem"></param>
        private void _SendNewDesc(RuleEnginePipelineItem recordingItem)
        {
            //create desc
            TcIoTAlySPRuleEnginePipeline_Desc pipelineDesc = new TcIoTAlySPRuleEnginePipeline_Desc(false);
            // These fields are copied from the item on every send. Status is only the starting
            // value and may be overridden by the rule evaluation below.
            pipelineDesc.Pipeline = recordingItem.RuleEnginePipeline;
            pipelineDesc.Alias = recordingItem.Alias;
            pipelineDesc.Status = recordingItem.Status;
            pipelineDesc.StorageProvider = this.InstanceServer.ProviderGuid;
            pipelineDesc.IsRetain = recordingItem.IsRetain;
            pipelineDesc.IsAutostart = recordingItem.IsAutostart;
            //get status of each rule in this recordings
            List<TcIoTAlySPRuleStatus> stat = new List<TcIoTAlySPRuleStatus>();
            // Rule IDs the engine does not know are skipped. Rules can therefore hold fewer
            // entries than FullRuleIDs, or none.
            foreach (var fullRuleId in recordingItem.FullRuleIDs)
            {
                var rule = _InstanceRuleEngine?.Rules.FirstOrDefault(a => a.FullRuleID == fullRuleId);
                if (rule != null)
                {
                    stat.Add(new TcIoTAlySPRuleStatus(rule.InternalRuleID, rule.RuleAlias, rule.State, rule.LastStateChange, rule.NextTriggerEvent, rule.GetHistoricalDataStartIndex, rule.LastErrorMessage, rule.RuleRecordings));
                }
            }
            // The evaluated status goes only into the desc and is never written back to the item.
            // So StatusChanged is not raised again and no send loop can start.
            pipelineDesc.Rules = stat;

            //Evaluate pipeline state from the individual rule states:
            // - if one circuit triggered -> ERROR
            // - all circuits working -> RUNNING
            // - else keep the item status
            if (stat.Exists(a => a.RuleState == RuleState.RULE_STATE_ERROR))
            {
                // RULE_STATE_ERROR in any rule wins over all other states. For example, with rule
                // states RULE_STATE_RUNNING, RULE_STATE_ERROR and RULE_STATE_RUNNING, the
                // pipeline is sent as Error.
                pipelineDesc.Status = TcIoTAlySPRuleEnginePipelineStatus.Error;
            }
            else if (stat.Count > 0)
            {
                // The Count check matters because All() is true for an empty list. Without it, a
                // pipeline with no resolvable rules would show Running. Mixed states without
                // RULE_STATE_ERROR keep the item's own status.
                if (stat.All(a => a.RuleState == RuleState.RULE_STATE_RUNNING))
                {
                    pipelineDesc.Status = TcIoTAlySPRuleEnginePipelineStatus.Running;
                }
            }

            //send desc
            try
            {
                // A non-zero result is logged, not thrown. Exceptions are also caught here, so the
                // event handlers calling this never throw back into the code that raised the
                // event.
                var res = this.InstanceServer.SendPipelineDesc(pipelineDesc);

                if (res != 0)
                {
                    ASP_Logging.LogServerError($"RuleEnginePipelineDescService: SendPipelineDesc failed with result={res}, Pipeline={pipelineDesc.Pipeline}");
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerError("TwinCAT Analytics StorageProvider: Error while sending Pipeline description: " + ex.Message, ex.StackTrace);
            }
        }


        // ###############################################################################################
        // Public Methods
        // ###############################################################################################
        /// <summary>
        /// Start sending data to clients
        /// </summary>
        public void Start()
        {
            //Add Event Handlers
            this.InstanceServer.Communication.ConnectionEstablished += Communication_ConnectionEstablished;
        }

        /// <summary>
        /// Stop sending data to clients
        /// </summary>
        public void Stop()
        {
            //Cleanup the pipeline desc - all client must update thier filters!
            foreach (var recordingItem in _RuleEnginePipelines.Items)
            {
                // Each clear has its own try, so one failing pipeline does not stop the others
                // from being cleared.
                try
                {
                    var res = this.InstanceServer.ClearPipelineDesc(recordingItem.RuleEnginePipeline);

                    if (res != 0)
                    {
                        ASP_Logging.LogServerError($"RuleEnginePipelineDescService: ClearPipelineDesc failed with result={res}, Pipeline={recordingItem.RuleEnginePipeline}");
                    }
                }
                catch (Exception ex)
                {
                    ASP_Logging.LogServerError("RuleEnginePipelineDescService: Error clearing pipeline on stop: " + ex.Message, ex.StackTrace);
                }
            }

            // Only the connect handler is detached here. Rule-state and list events still publish
            // descs until Dispose.
            this.InstanceServer.Communication.ConnectionEstablished -= Communication_ConnectionEstablished;
        }

        /// <summary>
        /// Connection was established - send current pipelineStatus
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Communication_ConnectionEstablished(object sender, EventArgs e)
        {
            ASP_Logging.LogServerDebug($"Provide RuleEngine-Pipelines: Connection Established");
            // A newly connected client receives the current description of every pipeline.
            Reload();
        }

        /// <summary>
        /// Reloads the desc and repost it
        /// </summary>
        public void Reload()
        {
            //Get pipeline and stats
            if (_RuleEnginePipelines != null && _RuleEnginePipelines.Items.Count > 0)
            {
                // Items must not change while this loops, or List enumeration throws
                // InvalidOperationException.
                foreach (var recordingItem in _RuleEnginePipelines.Items)
                {
                    _SendNewDesc(recordingItem);
                }
            }
        }

        /// <summary>
        /// Clears a received pipeline desc whose pipeline is not known to this service
        /// </summary>
        public System.Threading.Tasks.Task Execute(byte[] data)
        {
            // This runs on the thread pool. Every exception is caught inside, so the returned task
            // always completes without fault.
            return System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // Data that cannot be parsed throws here and is dropped without a log entry.
                    TcIoTAlySPRuleEnginePipeline_Desc pipelineDesc = new TcIoTAlySPRuleEnginePipeline_Desc(data, false);

                    if (pipelineDesc != null)
                    {

                        // Descs for known pipelines are left untouched. Any other pipeline ID
                        // received is cleared.
                        var rp = _RuleEnginePipelines.Items.FirstOrDefault(a => a.RuleEnginePipeline == pipelineDesc.Pipeline);
                        if (rp == null)
                        {
                            var res = this.InstanceServer.ClearPipelineDesc(pipelineDesc.Pipeline);

                            if (res != 0)
                            {
                                ASP_Logging.LogServerError($"RuleEnginePipelineDescService: ClearPipelineDesc (Execute) failed with result={res}, Pipeline={pipelineDesc.Pipeline}");
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Dispose the object and free all ressources
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            // The flag is set before Stop, so a repeated or reentrant Dispose returns at once.
            _disposed = true;

            // Stop clears all descs while the handlers are still attached.
            Stop();

            //Unregister events
            if (_InstanceRuleEngine != null)
            {
                _InstanceRuleEngine.RuleStateChangedEvent -= _InstanceRuleEngine_RuleEngineEvent;
            }
            //unsubscribe from recordinglist
            if (_RuleEnginePipelines != null)
            {
                _RuleEnginePipelines.ItemAdded -= _RuleRecordingList_ItemListChanged;
                _RuleEnginePipelines.ItemRemoved -= _RuleRecordingList_ListItemRemoved;
                //unsubscribe from all items
                foreach (var recordingItem in _RuleEnginePipelines.Items)
                {
                    // Removing a handler that was never added is a no-op, so items added before
                    // construction are fine here.
                    recordingItem.StatusChanged -= _RecordingItem_StatusChanged;
                }
            }
        }
    }
}
