/*
 * Turns binary pipeline commands into rule-engine calls and keeps the shared pipeline list and the
 * on-disk templates in step with them. Execute decodes a command on the thread pool, then finds or
 * adds the list item for its pipeline id. It dispatches on the command type to private helpers
 * that create, activate, modify, deactivate, delete, trigger or restart the engine rules of that
 * pipeline, and these helpers set the item's Status. Publish commands write one JSON template file
 * per pipeline id, InitTemplates reads those files back, and StopDelete removes a pipeline's file.
 * When the engine reports Error, every pipeline is torn down, the engine instance is restarted,
 * and the pipelines are rebuilt from a snapshot taken before the teardown.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.Communication.Client;
using TwinCAT.Analytics.StorageProvider.Communication.Server;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.Analytics.StorageProvider.RuleEngine;
using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;

namespace TwinCAT.Analytics.StorageProvider.Services
{
    /// <summary>
    /// This service handles a RuleEngine Pipeline for the Analytics Storage Provider.
    /// When a pipeline command is executed, the service will create/delete/start/stop/trigger/restart rules from the given configuration object.
    /// </summary>
    internal class RuleEnginePipelineService : IFunctionService
    {
        /// <summary>
        /// Server side of the provider; it is used here only to read ProviderGuid and to publish
        /// GetConfig replies.
        /// </summary>
        private ITcAlyStorageProviderInstanceServer _InstanceServer { get; }
        /// <summary>
        /// Rule engine that owns the rules. Its RuleEngineInfo decides whether creating, triggering
        /// and restarting may run, and its RuleEngineInfoChanged event drives the recovery in
        /// _Instance_RuleEngineInfoChanged.
        /// </summary>
        private IRuleEngineInstance _Instance { get; }
        /// <summary>
        /// Pipeline list supplied by the caller and changed here. Items are added on create,
        /// Publish, InitTemplates and recovery, and removed on Delete, StopDelete and recovery.
        /// </summary>
        private RuleEnginePipelineList _RuleEnginePipelines { get; }

        /// <summary>
        /// Name of the subfolder that holds one template file per published pipeline.
        /// </summary>
        public static string sRuleEnginePipelineTemplates_Foldername = "RuleEnginePipelineTemplates";

        /// <summary>
        /// Computed once when the type is initialized. Static initializers run in declaration
        /// order, so this field must stay below sRuleEnginePipelineTemplates_Foldername; otherwise
        /// Path.Combine would receive null and throw. Assigning a new folder name later does not
        /// change this path.
        /// </summary>
        public static string sRuleEnginePipelineTemplates_FolderPath = Path.Combine(ASPDefinitions.sConfigFolderPath, sRuleEnginePipelineTemplates_Foldername);

        /// <summary>
        /// Subscribes to engine info changes straight away. The handler stays attached for the life
        /// of the service, except while it runs its own recovery.
        /// </summary>
        internal RuleEnginePipelineService(ITcAlyStorageProviderInstanceServer instanceServer, IRuleEngineInstance instance, RuleEnginePipelineList ruleEnginePipelines)
        {
            _InstanceServer = instanceServer;
            _Instance = instance;
            _Instance.RuleEngineInfoChanged += _Instance_RuleEngineInfoChanged;
            _RuleEnginePipelines = ruleEnginePipelines;
        }

        /// <summary>
        /// Returns a task that runs the whole command on the thread pool. Every exception inside is
        /// caught and logged, so the task itself completes without a fault and callers learn of
        /// failures only from the log.
        /// </summary>
        public Task Execute(byte[] data)
        {
            return Task.Run(() =>
            {
                try
                {
                    // Decodes the raw bytes; a malformed buffer throws here and ends in the catch
                    // below.
                    TcIoTAlySPRuleEnginePipeline_Cmd? cmd = new TcIoTAlySPRuleEnginePipeline_Cmd(data);

                    // Items are matched by pipeline id, and only the first match is used.
                    RuleEnginePipelineItem? ruleEnginePipelineItem = _RuleEnginePipelines.Items.FirstOrDefault(a => a.RuleEnginePipeline == cmd.RuleEnginePipeline);
                    // Stays true when an item with this id was already in the list, and is set to
                    // false only after a new item is added below. CreateStart and Publish refuse
                    // to run while it is true, so the same id cannot be created twice.
                    bool isNewlyCreatedPipeline = true;
                        // The engine-state check below applies only to a new item. Commands for an
                        // existing item run whatever the engine state, and each helper decides for
                        // itself whether to check it. The constructor's sixth argument is true
                        // only for a Publish command.
                        if (ruleEnginePipelineItem is null)
                    {
                        //Create pipeline
                        ruleEnginePipelineItem = new RuleEnginePipelineItem(cmd.RuleEnginePipeline, null, cmd.RuleEnginePipelineAlias, cmd.Recorder, cmd.RecorderAlias, cmd?.CommandType == TcIoTAlySPRuleEnginePipelineCommandType.Publish,cmd.IsAutostart);

                        // The new item is added to the list only after this check. A command that
                        // arrives while the engine is not Available leaves no item behind, and a
                        // later create for the same id is not blocked by a leftover entry.
                        if (_Instance.RuleEngineInfo != TcIoTAlySPRuleEngineInfo.Available)
                        {
                            ASP_Logging.LogRuleEngineError("Failed to Process RuleEngine Pipeline. RuleEngine in wrong state.");
                            return;
                        }
                        // From here on the item is visible to later commands, even if the create
                        // step below then fails.
                        _RuleEnginePipelines.AddItem(ruleEnginePipelineItem);
                        isNewlyCreatedPipeline = false;
                    }
                    else 
                    {
                        // For an existing item only the last-editor fields are taken from the
                        // command; the alias and autostart values it carries are not applied.
                        ruleEnginePipelineItem.LastEditor = cmd.Recorder;
                        ruleEnginePipelineItem.LastEditorAlias = cmd.RecorderAlias;
                    }

                    if (cmd is not null)
                    {
                        // A command type not listed here makes no engine calls and leaves the item
                        // as found, or as just added.
                        switch (cmd.CommandType)
                        {
                            case TcIoTAlySPRuleEnginePipelineCommandType.CreateStart:
                                if (isNewlyCreatedPipeline is true)
                                {
                                    ASP_Logging.LogRuleEngineError($"Failed to create RuleEngine Pipeline '{ruleEnginePipelineItem.Alias}' because a pipeline with them same id '{ruleEnginePipelineItem.RuleEnginePipeline}' already exists. ");
                                    return;
                                }

                                // The payload is turned back into text and parsed as the pipeline
                                // config. Status is set to IsStarting first. The helper then moves
                                // it through Initalizing to Running or Error, or leaves it at
                                // IsStarting if the engine is not Available.
                                TcIoTAlySPRuleEnginePipelineConfigPayload? rulesExportConfig = JsonConvert.DeserializeObject<TcIoTAlySPRuleEnginePipelineConfigPayload>(cmd.Payload.ToString());
                                ruleEnginePipelineItem.Status = TcIoTAlySPRuleEnginePipelineStatus.IsStarting;
                                ruleEnginePipelineItem.Config = rulesExportConfig;
                                _CreateStartPipeline(ruleEnginePipelineItem, rulesExportConfig!);
                                break;
                            case TcIoTAlySPRuleEnginePipelineCommandType.Publish:
                                if (isNewlyCreatedPipeline is true)
                                {
                                    ASP_Logging.LogRuleEngineError($"Failed to create RuleEngine Pipeline '{ruleEnginePipelineItem.Alias}' because a pipeline with them same id '{ruleEnginePipelineItem.RuleEnginePipeline}' already exists. ");
                                    return;
                                }

                                // Same as CreateStart, except that rules are only created and not
                                // activated, so the pipeline ends Stopped. The whole command,
                                // payload included, is then saved as the template that
                                // InitTemplates reloads.
                                TcIoTAlySPRuleEnginePipelineConfigPayload? rulesExportConfigAutostart = JsonConvert.DeserializeObject<TcIoTAlySPRuleEnginePipelineConfigPayload>(cmd.Payload.ToString());
                                ruleEnginePipelineItem.Status = TcIoTAlySPRuleEnginePipelineStatus.IsStarting;
                                ruleEnginePipelineItem.Config = rulesExportConfigAutostart;
                                _CreateStartPipeline(ruleEnginePipelineItem, rulesExportConfigAutostart!, true);
                                UpdateOrAddRuleEnginePipelineTemplate(cmd!);
                                break;
                            case TcIoTAlySPRuleEnginePipelineCommandType.Start:
                                // Activates every engine rule of this pipeline, with no
                                // engine-state check.
                                _StartPipeline(ruleEnginePipelineItem);
                                break;
                            case TcIoTAlySPRuleEnginePipelineCommandType.TriggerRule:
                                // The payload text must be the decimal text of a rule id; for
                                // example, a payload whose text is 3 triggers rule 3 of this
                                // pipeline. int.Parse throws on any other text, and that ends in
                                // the catch below.
                                int ruleID = int.Parse(cmd.Payload.ToString()!);
                                _ManuelTriggerRule(ruleEnginePipelineItem, ruleID);
                                break;
                            case TcIoTAlySPRuleEnginePipelineCommandType.Restart:
                                // Parsed the same way as for TriggerRule; the restart helper also
                                // recomputes the pipeline status.
                                int ruleIDForRestart = int.Parse(cmd.Payload.ToString()!);
                                _RestartRule(ruleEnginePipelineItem, ruleIDForRestart);
                                break;
                            case TcIoTAlySPRuleEnginePipelineCommandType.Delete:
                                // Rules are deactivated before they are deleted. Unlike
                                // StopDelete, the saved template file is kept, so InitTemplates
                                // would still load this pipeline.
                                _StopPipeline(ruleEnginePipelineItem);
                                _DeletePipeline(ruleEnginePipelineItem);
                                _RuleEnginePipelines.RemoveItem(ruleEnginePipelineItem);
                                break;
                            case TcIoTAlySPRuleEnginePipelineCommandType.Stop:
                                _StopPipeline(ruleEnginePipelineItem);
                                ruleEnginePipelineItem.Status = TcIoTAlySPRuleEnginePipelineStatus.Stopped;
                                break;
                            case TcIoTAlySPRuleEnginePipelineCommandType.StopDelete:
                                // Only an Running pipeline is deactivated first. Its rules are then
                                // deleted, the item is removed and the saved template file is
                                // deleted, so the pipeline is not reloaded at the next startup.
                                if(ruleEnginePipelineItem.Status == TcIoTAlySPRuleEnginePipelineStatus.Running)
                                {
                                    _StopPipeline(ruleEnginePipelineItem);
                                }
                                _DeletePipeline(ruleEnginePipelineItem);
                                _RuleEnginePipelines.RemoveItem(ruleEnginePipelineItem);
                                DeleteRuleEnginePipelineTemplate(ruleEnginePipelineItem.RuleEnginePipeline);
                                break;
                            case TcIoTAlySPRuleEnginePipelineCommandType.GetConfig:
                                // The payload names the topic that the reply is published to.
                                TcIoTAlySPRuleEnginePipelineGetConfigPayload? getConfigCmd = JsonConvert.DeserializeObject<TcIoTAlySPRuleEnginePipelineGetConfigPayload>(cmd.Payload.ToString()!);
                                _HandleGetConfigCmd(ruleEnginePipelineItem, getConfigCmd!);
                                break;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Catches failures from payload parsing, int.Parse and deserialization, and
                    // any exception the engine helpers let through.
                    ASP_Logging.LogRuleEngineError("Failed to Process RuleEngine Pipeline. Error: " + e.ToString(), e.StackTrace);
                }
            });
        }

        /// <summary>
        /// Creates any rules of the config that are missing from the engine for this pipeline.
        /// Unless onlyCreate is set, it then activates the new rules and modifies the existing
        /// ones. Nothing is done if the engine is not Available, and the status is left as the caller
        /// set it.
        /// </summary>
        private void _CreateStartPipeline(RuleEnginePipelineItem ruleEnginePipelineItem, TcIoTAlySPRuleEnginePipelineConfigPayload configCmd, bool onlyCreate = false)
        {
            if (_Instance.RuleEngineInfo != TcIoTAlySPRuleEngineInfo.Available)
            {
                return;
            }
            // Initalizing replaces whatever the caller set. The creation results of the first pass
            // never set Error themselves.
            ruleEnginePipelineItem.Status = TcIoTAlySPRuleEnginePipelineStatus.Initalizing;

            // Snapshot taken once, before the first pass. A null Rules collection leaves it null,
            // and then every valid config entry is treated as missing and is created.
            List<IRuleBase>? existingRules = _Instance.Rules?.OfType<IRuleBase>().ToList().Where(a => a.Pipeline == ruleEnginePipelineItem.RuleEnginePipeline).ToList();

            //Create all rules and make a summary
            RULE_ENGINE_ERROR resultRuleEngineError = RULE_ENGINE_ERROR.ERROR_OK;
            Dictionary<int, RULE_ENGINE_ERROR> summaryRuleCreationErrors = new Dictionary<int, RULE_ENGINE_ERROR>();
            // Entries with RuleID 0 or an empty alias are skipped in both passes.
            foreach (TcIoTAlySPRuleConfiguration ruleExportConfig in configCmd.DataManagement.Rules)
            {
                if (!(ruleExportConfig.RuleID == 0 || ruleExportConfig.RuleAlias == ""))
                {
                    // Existence is checked by the full id built from the pipeline id and the
                    // RuleID. The snapshot is not refreshed, so two config entries with the same
                    // RuleID are both created, and the summary keeps only the later result.
                    if (existingRules?.FirstOrDefault(a => a.FullRuleID == RuleEngineConstants.ToRuleFullID(ruleEnginePipelineItem.RuleEnginePipeline, ruleExportConfig.RuleID)) is null)
                    {
                        // The full id is recorded on the item before CreateRule runs, whether or
                        // not the creation succeeds.
                        ruleEnginePipelineItem.FullRuleIDs.Add(RuleEngineConstants.ToRuleFullID(ruleEnginePipelineItem.RuleEnginePipeline, ruleExportConfig.RuleID));
                        resultRuleEngineError = _Instance.CreateRule(ruleExportConfig, ruleEnginePipelineItem.RuleEnginePipeline, ruleEnginePipelineItem.Alias, configCmd, onlyCreate);
                        summaryRuleCreationErrors[ruleExportConfig.RuleID] = resultRuleEngineError;
                    }
                }
            }
            //onlyCreating is used to detect startups
            if (onlyCreate)
            {
                // In this branch, creation errors are kept only in the summary and are not turned
                // into an Error status.
                if (ruleEnginePipelineItem.Status != TcIoTAlySPRuleEnginePipelineStatus.Error && onlyCreate)
                {
                    ruleEnginePipelineItem.Status = TcIoTAlySPRuleEnginePipelineStatus.Stopped;
                }
                return;
            }

            // Example: the config has rule 1 (new, created with ERROR_OK), rule 2 (already in the
            // engine) and rule 0 (skipped). This pass activates rule 1 and calls ModifyRule for
            // rule 2. If ModifyRule returns an error, the status becomes Error.
            foreach (TcIoTAlySPRuleConfiguration ruleExportConfig in configCmd.DataManagement.Rules)
            {
                if (!(ruleExportConfig.RuleID == 0 || ruleExportConfig.RuleAlias == ""))
                {
                    // A RuleID is only in the summary if it was created in the first pass. A
                    // created rule is activated only if its creation returned ERROR_OK. Any rule
                    // that was not created is treated as existing and is modified.
                    if (summaryRuleCreationErrors.ContainsKey(ruleExportConfig.RuleID))
                    {
                        resultRuleEngineError = summaryRuleCreationErrors[ruleExportConfig.RuleID];
                        if (resultRuleEngineError == RULE_ENGINE_ERROR.ERROR_OK)
                        {
                            resultRuleEngineError = _Instance.ActivateRule(ruleEnginePipelineItem.RuleEnginePipeline, ruleExportConfig.RuleID);
                        }
                    }
                    else
                    {
                        resultRuleEngineError = _Instance.ModifyRule(ruleExportConfig, ruleEnginePipelineItem.RuleEnginePipeline, ruleEnginePipelineItem.Alias, configCmd);
                    }
                    // resultRuleEngineError holds this rule's result: its creation error if it
                    // was created but not activated, else the result of ActivateRule or
                    // ModifyRule. Any error marks the pipeline Error.
                    if (resultRuleEngineError != RULE_ENGINE_ERROR.ERROR_OK)
                    {
                        // Later rules are still processed after an error, and the Error status is
                        // not reset within this run.
                        ruleEnginePipelineItem.Status = TcIoTAlySPRuleEnginePipelineStatus.Error;
                    }
                }
            }

            // Error is final for this run. Running is only set when no rule call in the second
            // pass returned an error.
            if (ruleEnginePipelineItem.Status != TcIoTAlySPRuleEnginePipelineStatus.Error)
            {
                ruleEnginePipelineItem.Status = TcIoTAlySPRuleEnginePipelineStatus.Running;
            }
        }

        /// <summary>
        /// Activates every engine rule whose Pipeline matches, in engine order, using its
        /// InternalRuleID. Unlike creating and triggering, it does not check whether the engine is
        /// Available. It is used by the Start command and by InitTemplates for autostart pipelines.
        /// </summary>
        private void _StartPipeline(RuleEnginePipelineItem ruleEnginePipelineItem)
        {
            // _Instance.Rules is filtered afresh, so rules that the engine gained after the item
            // was built are included.
            foreach (IRuleBase rule in _Instance.Rules?.OfType<IRuleBase>().ToList().Where(a => a.Pipeline == ruleEnginePipelineItem.RuleEnginePipeline).ToList())
            {
                _Instance.ActivateRule(ruleEnginePipelineItem.RuleEnginePipeline, rule.InternalRuleID);
            }

            // A pipeline already marked Error stays Error even after its rules are activated
            // again. The results of ActivateRule are not checked here.
            if (ruleEnginePipelineItem.Status != TcIoTAlySPRuleEnginePipelineStatus.Error)
            {
                ruleEnginePipelineItem.Status = TcIoTAlySPRuleEnginePipelineStatus.Running;
            }
        }

        /// <summary>
        /// Deactivates all engine rules of the pipeline without an engine-state check and leaves
        /// the rules in place, so a later Start can activate them again. It is called by Stop,
        /// Delete, StopDelete, the service Stop and the error recovery.
        /// </summary>
        private void _StopPipeline(RuleEnginePipelineItem ruleEnginePipelineItem)
        {
            // ToList yields a new list, so reversing it below does not change the engine's own
            // collection.
            List<IRuleBase>? existingRules = _Instance.Rules?.OfType<IRuleBase>().ToList().Where(a => a.Pipeline == ruleEnginePipelineItem.RuleEnginePipeline).ToList();

            ruleEnginePipelineItem.Status = TcIoTAlySPRuleEnginePipelineStatus.IsStopping;

            // Deactivation runs from the last rule in engine order back to the first. Status
            // passes through IsStopping and ends at Stopped, which
            // ShouldRuleEnginePipelineRestart counts as not active.
            existingRules!.Reverse(); // we deactivate the rules in reverse order, so that we go from the last added rule to the first created.

            foreach (IRuleBase rule in existingRules!)
            {
                _Instance.DeactivateRule(ruleEnginePipelineItem.RuleEnginePipeline, rule.InternalRuleID);
            }
            ruleEnginePipelineItem.Status = TcIoTAlySPRuleEnginePipelineStatus.Stopped;
        }

        /// <summary>
        /// Removes every engine rule of the pipeline, but not the list item or the template file;
        /// callers do those steps themselves afterwards.
        /// </summary>
        private void _DeletePipeline(RuleEnginePipelineItem ruleEnginePipelineItem)
        {
            List<IRuleBase>? existingRules = _Instance.Rules?.OfType<IRuleBase>().ToList().Where(a => a.Pipeline == ruleEnginePipelineItem.RuleEnginePipeline).ToList();

            ruleEnginePipelineItem.Status = TcIoTAlySPRuleEnginePipelineStatus.Stopped;

            // Deletion runs in reverse engine order, so the rules added last are deleted first.
            // Status is set to Stopped before any rule is deleted.
            existingRules!.Reverse(); // we delete the rules in reverse order, so that we delete the "outputs" first.
            foreach (IRuleBase rule in existingRules.ToList())
            {
                _Instance.DeleteRule(ruleEnginePipelineItem.RuleEnginePipeline, rule.InternalRuleID);
            }
        }

        /// <summary>
        /// Asks the engine to trigger one rule of the pipeline by the id given in the command. The
        /// id is not checked against the item's rules, and the pipeline status is not changed.
        /// </summary>
        private void _ManuelTriggerRule(RuleEnginePipelineItem ruleEnginePipelineItem, int ruleID)
        {
            if (_Instance.RuleEngineInfo != TcIoTAlySPRuleEngineInfo.Available)
            {
                ASP_Logging.LogRuleEngineError("Failed to trigger RuleEngine Pipeline. RuleEngine in wrong state.");
                return;
            }
            _Instance.TriggerRule(ruleEnginePipelineItem.RuleEnginePipeline, ruleID);
        }

        /// <summary>
        /// Restarts one rule, then recomputes the pipeline status from the states of all of its
        /// rules. The return value of RestartRule is not used.
        /// </summary>
        private void _RestartRule(RuleEnginePipelineItem ruleEnginePipelineItem, int ruleID)
        {
            if (_Instance.RuleEngineInfo != TcIoTAlySPRuleEngineInfo.Available)
            {
                ASP_Logging.LogRuleEngineError("Failed to restart RuleEngine Pipeline. RuleEngine in wrong state.");
                return;
            }

            _Instance.RestartRule(ruleEnginePipelineItem.RuleEnginePipeline, ruleID);
            // Rules are read after the restart so that their states reflect it. If Rules is null,
            // the status is left unchanged.
            List<IRuleBase>? existingRules = _Instance.Rules?.OfType<IRuleBase>().ToList().Where(a => a.Pipeline == ruleEnginePipelineItem.RuleEnginePipeline).ToList();

            if (existingRules is not null && ruleEnginePipelineItem is not null)
            {
                bool restartFaultDetected = false;
                // After the restart, every rule of the pipeline is checked, not only the restarted
                // one. One rule in Fault marks the whole pipeline Error; otherwise it becomes
                // Running.
                foreach (IRuleBase rule in existingRules.ToList())
                {
                    // Example: restarting rule 2 while rule 5 of the same pipeline is still in
                    // RULE_STATE_ERROR leaves the pipeline in Error.
                    if (rule.State == RuleState.RULE_STATE_ERROR)
                    {
                        restartFaultDetected = true;
                    }
                }
                if (restartFaultDetected)
                {
                    ruleEnginePipelineItem.Status = TcIoTAlySPRuleEnginePipelineStatus.Error;
                    return;
                }
                ruleEnginePipelineItem.Status = TcIoTAlySPRuleEnginePipelineStatus.Running;
            }
        }

        /// <summary>
        /// Builds a reply command from the stored item, not from the request, and publishes its raw
        /// bytes to the topic named in the request.
        /// </summary>
        private void _HandleGetConfigCmd(RuleEnginePipelineItem ruleEnginePipelineItem, TcIoTAlySPRuleEnginePipelineGetConfigPayload getConfigCmd)
        {
            TcIoTAlySPRuleEnginePipeline_Cmd configPayload = new TcIoTAlySPRuleEnginePipeline_Cmd();
            configPayload.RuleEnginePipelineAlias = ruleEnginePipelineItem.Alias;
            configPayload.Recorder = ruleEnginePipelineItem.LastEditor;
            configPayload.RecorderAlias = ruleEnginePipelineItem.LastEditorAlias;
            configPayload.RuleEnginePipeline = ruleEnginePipelineItem.RuleEnginePipeline;
            configPayload.StorageProvider = _InstanceServer.ProviderGuid;
            configPayload.CommandType = TcIoTAlySPRuleEnginePipelineCommandType.GetConfig;
            // Config is the object last stored by CreateStart, Publish, InitTemplates or the
            // recovery.
            configPayload.Payload = ruleEnginePipelineItem.Config;

            try
            {
                if (ruleEnginePipelineItem is not null && getConfigCmd is not null)
                {
                    // Publishing errors are logged to the server log and are not passed on to
                    // Execute.
                    _InstanceServer.PublishPipelineConfig(getConfigCmd.ResultTopic, configPayload.RawData);
                }
            }
            catch (Exception e)
            {
                ASP_Logging.LogServerError("Error publishing pipelineConfig:" + e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Deactivates every pipeline's rules and marks each one Stopped. Items stay in the list
        /// and template files are untouched, so nothing is deleted.
        /// </summary>
        public void Stop()
        {
            foreach (RuleEnginePipelineItem ruleEnginePipeline in _RuleEnginePipelines.Items)
            {
                _StopPipeline(ruleEnginePipeline);
            }
        }
        private void _Instance_RuleEngineInfoChanged(object? sender, EventArgs e)
        {
            // Only an Error report starts the recovery; any other info change is ignored.
            if (_Instance.RuleEngineInfo == TcIoTAlySPRuleEngineInfo.Error)
            {
                // Detached so that info changes raised while the pipelines are torn down and the
                // instance is restarted do not re-enter this handler. It is attached again at the
                // end, whether or not the restart succeeded.
                _Instance.RuleEngineInfoChanged -= _Instance_RuleEngineInfoChanged;
                // A separate copy made by a Json.NET round trip keeps each pipeline's Status and
                // Config as they were, because the loop below sets every status to Stopped and
                // empties the list. Only what the list type serializes survives this copy.
                RuleEnginePipelineList RuleEnginePipelinesOldList = JsonConvert.DeserializeObject<RuleEnginePipelineList>(JsonConvert.SerializeObject(_RuleEnginePipelines));
                // Iterates a copy because items are removed from the list inside the loop.
                foreach (RuleEnginePipelineItem ruleEnginePipe in _RuleEnginePipelines.Items.ToList())
                {
                    _StopPipeline(ruleEnginePipe);
                    _DeletePipeline(ruleEnginePipe);
                    _RuleEnginePipelines.RemoveItem(ruleEnginePipe);
                }

                // If the restart fails, the list stays empty and the pipelines are not rebuilt in
                // memory, though any template files on disk remain.
                if (_Instance.RestartInstance() == RULE_ENGINE_ERROR.ERROR_OK)
                {
                    foreach (RuleEnginePipelineItem ruleEnginePipe in RuleEnginePipelinesOldList.Items)
                    {
                        // The previous Status has to be read before the next line overwrites it
                        // with Stopped. A pipeline that was Stopped or IsStopping
                        // is only recreated (onlyCreate true). Any other status,
                        // including Error and IsStarting, is created and started again.
                        bool isPreviousStatusActive = ShouldRuleEnginePipelineRestart(ruleEnginePipe);
                        ruleEnginePipe.Status = TcIoTAlySPRuleEnginePipelineStatus.Stopped;
                        // The snapshot object, not the torn-down original, is what goes back into
                        // the list.
                        _RuleEnginePipelines.AddItem(ruleEnginePipe);
                        // Example: A was Running and B was Stopped before the error. A is
                        // recreated and activated and ends Running; B is only recreated and ends
                        // Stopped. If the engine is not yet Available, no rules are made and both
                        // stay Stopped.
                        _CreateStartPipeline(ruleEnginePipe, ruleEnginePipe.Config!, !isPreviousStatusActive);
                    }
                }

                _Instance.RuleEngineInfoChanged += _Instance_RuleEngineInfoChanged;
            }
        }

        /// <summary>
        /// Returns false only for Stopped and IsStopping. A null item, or any other status, returns
        /// true.
        /// </summary>
        private bool ShouldRuleEnginePipelineRestart(RuleEnginePipelineItem ruleEnginePipeline)
        {
            if (ruleEnginePipeline?.Status is TcIoTAlySPRuleEnginePipelineStatus status)
            {
                switch (status)
                {
                    case TcIoTAlySPRuleEnginePipelineStatus.Stopped:
                    case TcIoTAlySPRuleEnginePipelineStatus.IsStopping:
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the pipelines saved by Publish. Each template becomes a new list item whose
        /// rules are created without activation, its file is written back, and it is started only
        /// when IsAutostart is set. It does not check for items with the same id already in the
        /// list.
        /// </summary>
        public void InitTemplates()
        {
            try
            {
                foreach (TcIoTAlySPRuleEnginePipeline_Cmd autoStartPipeline in LoadAllRuleEnginePipelineTemplates())
                {
                    RuleEnginePipelineItem ruleEnginePipelineItem = new RuleEnginePipelineItem(autoStartPipeline.RuleEnginePipeline, null, autoStartPipeline.RuleEnginePipelineAlias,autoStartPipeline.Recorder, autoStartPipeline.RecorderAlias, true, autoStartPipeline!.IsAutostart);
                    _RuleEnginePipelines.AddItem(ruleEnginePipelineItem);
                    // The stored payload is parsed the same way Execute parses a Publish payload.
                    TcIoTAlySPRuleEnginePipelineConfigPayload? rulesExportConfig = JsonConvert.DeserializeObject<TcIoTAlySPRuleEnginePipelineConfigPayload>(autoStartPipeline.Payload.ToString()!);
                    ruleEnginePipelineItem.Status = TcIoTAlySPRuleEnginePipelineStatus.IsStarting;
                    ruleEnginePipelineItem.Config = rulesExportConfig;
                    _CreateStartPipeline(ruleEnginePipelineItem, rulesExportConfig!, true);
                    // The file is named by the pipeline id, so a template read from a file with
                    // another name is also saved under the id name.
                    UpdateOrAddRuleEnginePipelineTemplate(autoStartPipeline);
                    if (autoStartPipeline.IsAutostart)
                    {
                        // Autostart activates the rules just created; without autostart the
                        // pipeline stays Stopped.
                        _StartPipeline(ruleEnginePipelineItem);
                    }

                }
            }
            catch (Exception e)
            {
                // The try surrounds the whole loop, so one failing template ends the processing of
                // all templates after it. Items already added stay in the list.
                ASP_Logging.LogServerError(e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Reads every file in the templates folder as a JSON command, whatever its name. Files
        /// that cannot be read or parsed are logged and skipped. A missing folder is created and an
        /// empty list is returned.
        /// </summary>
        private List<TcIoTAlySPRuleEnginePipeline_Cmd> LoadAllRuleEnginePipelineTemplates()
        {
            List<TcIoTAlySPRuleEnginePipeline_Cmd> templateCMDs = new List<TcIoTAlySPRuleEnginePipeline_Cmd>();
            try
            {
                if (Directory.Exists(sRuleEnginePipelineTemplates_FolderPath))
                {
                    foreach (string autoStartFilePath in Directory.EnumerateFiles(sRuleEnginePipelineTemplates_FolderPath))
                    {
                        try
                        {
                            string raw = File.ReadAllText(autoStartFilePath);
                            // A file holding only JSON null is added as a null entry rather than
                            // being skipped.
                            templateCMDs.Add(JsonConvert.DeserializeObject<TcIoTAlySPRuleEnginePipeline_Cmd>(raw)!);
                        }
                        catch (Exception)
                        {
                            ASP_Logging.LogServerError($"Error reading Autostart-RuleEngine-Pipeline: '{autoStartFilePath}'");
                        }
                    }
                }
                else
                {
                    Directory.CreateDirectory(sRuleEnginePipelineTemplates_FolderPath);
                }
            }
            catch (Exception e)
            {
                // Errors from the folder itself are logged, and whatever was read so far is
                // returned.
                ASP_Logging.LogServerError(e.Message, e.StackTrace);
            }
            return templateCMDs;
        }

        /// <summary>
        /// Saves the whole command as JSON, payload and IsAutostart included, in a file named by
        /// the Guid text of the pipeline id. DeleteRuleEnginePipelineTemplate looks for the same
        /// name, and writing again for the same id replaces the file. Errors are logged and not
        /// rethrown, so the calling command still completes.
        /// </summary>
        private void UpdateOrAddRuleEnginePipelineTemplate(TcIoTAlySPRuleEnginePipeline_Cmd cmd)
        {
            try
            {
                if (!Directory.Exists(sRuleEnginePipelineTemplates_FolderPath))
                {
                    Directory.CreateDirectory(sRuleEnginePipelineTemplates_FolderPath);
                }

                string autoStartFilePath = Path.Combine(sRuleEnginePipelineTemplates_FolderPath, cmd.RuleEnginePipeline.ToString());

                if(File.Exists(autoStartFilePath))
                {
                    File.Delete(autoStartFilePath);
                }

                string data = JsonConvert.SerializeObject(cmd);
                File.WriteAllText(autoStartFilePath, data);
            }
            catch (Exception e)
            {
                ASP_Logging.LogServerError(e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Removes the template file named by the id. A missing file is a no-op, and errors are
        /// only logged.
        /// </summary>
        private void DeleteRuleEnginePipelineTemplate(Guid templateGuid)
        {
            try
            {
                string autoStartFilePath = Path.Combine(sRuleEnginePipelineTemplates_FolderPath, templateGuid.ToString());
                if (File.Exists(autoStartFilePath))
                {
                    File.Delete(autoStartFilePath);
                }
            }
            catch (Exception e)
            {
                ASP_Logging.LogServerError(e.Message, e.StackTrace);
            }
        }
    }
}
