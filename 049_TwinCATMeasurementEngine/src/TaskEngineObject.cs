/*
 * Configures and drives one measurement pipeline. PipelineConfig carries the settings. Pipeline
 * wraps them in a MOC_Pipeline and creates an AdsContextHandler whose base tick sets the cycle
 * time and sampling context; unless the pipeline is client triggered, it also creates an
 * InputMapping. Start, Run, Stop and Reanimate step the pipeline and its sub members through
 * PreOp, SafeOp and Op in a fixed order, with symbol generation placed between SafeOp and Op.
 * Requests from pipeline invokers (reset, callbacks, parameter writes, acquisitions) are
 * dispatched to the PipelineClient, which exists only from SafeOp on. Break, Resume and Finish act
 * on the running pipeline and keep _BreakMode in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Measurement.Engine.Helper;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Settings for one pipeline. MOC_Pipeline copies them into the creation payload, and Pipeline
    /// reads CycleTime, ClientTrigger, MaxContexts and InputMappingConfig.
    /// </summary>
    public struct PipelineConfig
    {
        /// <summary>
        /// Sets the defaults: one execution, MultiTask type, 32 contexts and a new
        /// InputMappingConfig. default(PipelineConfig) bypasses this constructor, leaving
        /// ExecutionCount and MaxContexts at 0 and InputMappingConfig null.
        /// </summary>
        public PipelineConfig(string name)
        {
            Name = name;
            TaskPrio = 0;
            CycleTime = 0;
            Oversampling = 0;
            ClientTrigger = false;
            StartInBreakmode = false;
            ExecutionCount = 1;
            Type = (uint)Server.Common.PipelineType.MultiTask;
            TaskId = 0;
            MaxContexts = 32;
            InputMappingConfig = new InputMappingConfig();
        }

        public string Name { get; set; }

        public uint TaskPrio { get; set; }
        public uint Oversampling { get; set; }

        /// <summary>
        /// A value of 0 makes Pipeline fall back to its default cycle time.
        /// </summary>
        public long CycleTime { get; set; }

        /// <summary>
        /// True sets creation flag 0x01, suppresses creation of the InputMapping and lets
        /// TriggerExecution start executions.
        /// </summary>
        public bool ClientTrigger { get; set; }

        public bool StartInBreakmode { get; set; }

        public uint ExecutionCount { get; set; }

        public uint Type { get; set; }

        public uint TaskId { get; set; }

        /// <summary>
        /// Capped at 256 by MOC_Pipeline.
        /// </summary>
        public uint MaxContexts {get;set;}

        public InputMappingConfig InputMappingConfig { get; set; }
    }

    internal class Pipeline : EngineObjectContainer<MOC_Pipeline>, IPipeline
    {
        /// <summary>
        /// Named "Pipeline_" plus the config name until a cycle-time change renames it through
        /// SetTitle.
        /// </summary>
        internal Pipeline(Environment env, PipelineConfig config) : base(env, "Pipeline_" + config.Name, null)
        {
            Config = config;
            // A nonzero config cycle time replaces the built-in default, so it also becomes the
            // value used whenever 0 is assigned later.
            _DefaultCycletime = config.CycleTime != 0 ? config.CycleTime : _DefaultCycletime;
            // Must precede the context handler, which is sized from the MOC's capped MaxContexts.
            InitMOC(initNow: true);

            //Create ContextHander based on Configuration
            this.ContextHandler = new AdsContextHandler((int)MOC.MaxContexts, this.Id, _DefaultCycletime);
            // The handler exists before CycleTime is assigned below, because the setter's
            // OnCycleTimeChanged reads ContextHandler._MaxMasks.
            this.ContextHandler.BaseTickChanged += ContextHandler_BaseTickChanged;
            this.ContextHandler.MaxMasksChanged += ContextHandler_MaxMasksChanged;
            // Assigning through the setter pushes the tick to the MOC and renames the pipeline.
            this.CycleTime = ContextHandler.BaseTick;
            this.SamplingContext = ContextHandler.BaseContext;

            //Create Inputmapping
            if(config.ClientTrigger == false)
                CreateInputMapping();
        }

        #region Properties

        internal PipelineConfig Config { get; private protected set; }

        private bool _BreakMode;
        /// <summary>
        /// Used when the config gives 0 and whenever 0 is assigned to CycleTime.
        /// </summary>
        private long _DefaultCycletime = 10000000;
        private long _CycleTime;
        public long CycleTime
        {
            get => _CycleTime;
            // In Op the change is refused and reported through Errorhandler, leaving the old
            // value. An equal value does nothing, and 0 is replaced by _DefaultCycletime with a
            // warning.
            internal set
            {
                if (MOC?.State == ObjectState.Op)
                {
                    this.Errorhandler(new Exception("Cannot update the Cycletime in Run Mode"));
                    return;
                }

                if (_CycleTime != value)
                {
                    if (value == 0)
                    {
                        _CycleTime = _DefaultCycletime;
                        this.RaiseMessage($"Cycletime must not be null. Set to default value: {_DefaultCycletime}", MessageEventArgs.MessageType.Warning);
                    }
                    else
                    {
                        _CycleTime = value;
                    }
                    OnCycleTimeChanged();
                }
            }
        }

        public event EventHandler CycleTimeChanged;

        /// <summary>
        /// The MOC update is skipped once disposed; the title and the CycleTimeChanged event follow
        /// on every change.
        /// </summary>
        private void OnCycleTimeChanged()
        {
            if (this.MOC != null && !this._Disposed)
                this.MOC.SetCycleTime(CycleTime, (uint)ContextHandler._MaxMasks, Env);

            SetTitle();
            this.CycleTimeChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Stays 0 until the MOC has read its ADS port in SafeOp.
        /// </summary>
        public ushort Port => MOC?.Port ?? 0;

        internal IEnumerable<DataPool> DataPools => SubMember.OfType<DataPool>();

        internal IEnumerable<InputMapping> InputMappings => SubMember.OfType<InputMapping>();

        /// <summary>
        /// The first InputMapping sub member; null for client-triggered pipelines, where none is
        /// created.
        /// </summary>
        internal InputMapping InputMapping => InputMappings.FirstOrDefault();
        IInputMapping IPipeline.InputMapping => InputMapping;

        private PipelineStatus _PipelineStatus;
        /// <summary>
        /// Fed by MOC_StatusChanged while the status watch runs in Op; the event fires only on a
        /// real change.
        /// </summary>
        public PipelineStatus PipelineStatus
        {
            get => _PipelineStatus;
            set
            {
                if(_PipelineStatus != value)
                {
                    _PipelineStatus = value;
                    OnStatusChanged();
                }
            }
        }

        public event EventHandler<ValueEventArgs<PipelineStatus>> PipelineStatusChanged;
        private void OnStatusChanged()
        {
            this.PipelineStatusChanged?.Invoke(this, new ValueEventArgs<PipelineStatus>(this.PipelineStatus));
        }
        #endregion

        #region Methods
        protected override void OnBeforeStateChange(StateTransition stateTrans)
        {
            base.OnBeforeStateChange(stateTrans);
            // On leaving Op the watch is stopped and the handler detached. This pairs with
            // OnAfterStateChange so that each Op period attaches the handler once.
            if (stateTrans.IsResetSafeOp())
            {
                this.MOC.PipelineClient.StopStatusWatch();
                this.MOC.PipelineClient.StatusChanged -= MOC_StatusChanged;
            }
        }
        protected override void OnAfterStateChange(StateTransition stateTrans)
        {
            // Attached only on entering Op, when the client exists.
            if (stateTrans.IsSetOp())
            {
                this.MOC.PipelineClient.StatusChanged += MOC_StatusChanged;
                this.MOC.PipelineClient.InitStatusWatch();
            }
            base.OnAfterStateChange(stateTrans);
        }

        /// <summary>
        /// Sends the whole type system to the pipeline. It needs the client, so the pipeline must
        /// be in SafeOp or higher.
        /// </summary>
        public void RegisterAllTypes()
        {
            var payload = Env.TypeSystemHelper.GetTypesPayload();

            MOC.RegisterAllTypes(payload);
        }
        private void MOC_StatusChanged(object sender, Server.Client.PipelineStatusChangedEventArgs e)
        {
            this.PipelineStatus = (PipelineStatus)e.Status;
        }

        #endregion

        #region Override

        private protected override MOC_Pipeline CreateMOC()
        {
            return new MOC_Pipeline(this.Config);
        }

        /// <summary>
        /// A pipeline is created in SafeOp (its client at once, see MOC_Pipeline.Init): the rules register the types at it before they start it.
        /// </summary>
        private protected override ObjectState InitialState => ObjectState.SafeOp;

        /// <summary>
        /// ContextHandler has changed it's maximum of masks.
        /// </summary
        private void ContextHandler_MaxMasksChanged(object sender, ValueEventArgs<int> e)
        {
            // The new mask count goes to the MOC as MaxContexts together with the current cycle
            // time; MOC_Pipeline.SetCycleTime decides whether anything is written.
            MOC.SetCycleTime(CycleTime, (uint)e.Value, Env);
        }

        /// <summary>
        /// ContextHandler has changed it's BaseCycletime. This means also a BaseContext has changed
        /// </summary
        private void ContextHandler_BaseTickChanged(object sender, ValueEventArgs<long> e)
        {
            // Goes through the CycleTime setter, so a new tick is refused in Op and 0 becomes the
            // default.
            CycleTime = e.Value;
            SamplingContext = ContextHandler.BaseContext;

        }

        /// <summary>
        /// Create Input Mapping
        /// </summary
        /// <remarks>
        /// Should be called before IO state change to safeop.
        /// </remarks>
        private void CreateInputMapping()
        {
            // The mapping shares this pipeline's ContextHandler and Id. Adding it as a sub member
            // is what lets InputMapping find it.
            var inputMapping = new InputMapping(Env, Id, Config.Name, ContextHandler, Config.InputMappingConfig);
            Add(inputMapping);
        }

        internal virtual void ResetInputMappings()
        {
            try
            {
                // Reset scope inputs if implemented
                if (InputMapping == null) return;

                // Only a mapping at SafeOp or above is stepped down. Errors are reported rather
                // than thrown, so Stop and Reanimate carry on.
                if (InputMapping.MOC.State >= ObjectState.SafeOp)
                {
                    InputMapping.ResetSafeOp();
                    InputMapping.ResetPreOp();
                }
            }
            catch (Exception ex)
            {
                var engEx = new EngineException("CreateMapping failed on InputSource '" + Name + "'.", ex);
                Errorhandler(engEx);
            }

        }


        #region Moved
        /// <summary>
        /// Lazy: stages are visited only while the caller enumerates, each contributing its own
        /// send groups in stage order.
        /// </summary>
        internal IEnumerable<Server.Client.ReceiveGroup> InitSendGroups()
        {
            foreach (var item in Stages.OfType<Stage>())
            {
                foreach (var input in item.InitSendGroups())
                {
                    yield return input;
                }

            }
        }

        /// <summary>
        /// The mapping and every stage write into one generator using the pipeline's Port, and the
        /// client then publishes it. Start calls this after the members reach SafeOp and before any
        /// of them enter Op.
        /// </summary>
        internal void GenereateSymbolic()
        {
            var gen = this.Env.TypeSystemHelper.CreateAdsSymbolInfoGen();

            InputMapping?.GenerateSymbolic(gen, Port);

            foreach (var stage in Stages.OfType<Stage>())
            {
                stage.GenerateSymbolic(gen, Port);
            }

            this.MOC.PipelineClient.GenerateSymbolInfo(gen);

            this.RaiseMessage($"Set Symbolic for {this.Name} on {Port}.", MessageEventArgs.MessageType.Message);
        }

        private void SetTitle()
        {
            // Example: Config.Name "P1" and a cycle time that DcBaseToMs turns into 10 give
            // "P1_10ms"; a null name gives "Pipeline_10ms".
            Name = $"{(Config.Name ?? "Pipeline")}_{Server.Client.Helper.TimeHelper.DcBaseToMs(CycleTime)}ms";
        }
        #endregion

        public void TriggerExecution()
        {
            try
            {
                // Acts only in Op on a client-triggered pipeline; otherwise it returns silently.
                // Failures go to Errorhandler.
                if(this.MOC.State == ObjectState.Op)
                {
                    if (Config.ClientTrigger)
                    {
                        Env.RuntimeClient.TriggerPipelineExecution(this.Id, 20000);
                    }
                }
            }
            catch (Exception ex)
            {
                var engEx = new EngineException("Trigger Execution failed on pipeline '" + Name + "'.", ex);
                Errorhandler(engEx);
            }
        }

        private void ActivateLinks()
        {
            // Visits modules at any depth, not only direct sub members.
            foreach (var item in SubMemberRecursive.OfType<IModule_Internal>())
            {
                item.ActivateLinks();
            }
        }

        /// <summary>
        /// A mapping counts as historical when its external source implements
        /// IHistoricalInputSource, whose start and end times are copied; other sources get
        /// long.MinValue for both.
        /// </summary>
        private EngineAcquisition GetAcquisition(Input_Mapping mapIn)
        {
            return new EngineAcquisition()
            {
                ByteSize = mapIn.ByteSize,
                SymbolName = mapIn.FullName,
                IndexGroup = mapIn.IndexGroup,
                IndexOffset = mapIn.IndexOffset,
                TypeGuid = mapIn.TypeGuid,
                TypeName = mapIn.TypeName,
                BaseTypeName = mapIn.BaseTypeName,
                IsArray = mapIn.IsArray,
                ArrayLength = mapIn.NumSubSymbols,
                IsHistorical = mapIn.ExternalSource is IHistoricalInputSource,
                Start = (mapIn.ExternalSource as IHistoricalInputSource)?.Starttime ?? long.MinValue,
                End = (mapIn.ExternalSource as IHistoricalInputSource)?.Endtime ?? long.MinValue,
                SamplingContext = mapIn.SamplingContext,
                OversamplingMode = mapIn.OversamplingMode,
                IsEnum = mapIn.IsEnum,
                EnumInfos = mapIn.EnumInfos

            };
        }

        public IEngineAcquisition GetAcquisition(IModuleOutput output)
        {
            // The module owning the output's Oid supplies the sampling context; if there is none,
            // the result is null.
            var check = FindParent<Module>(output.Oid);
            if (check == null) return null;
            return GetAcquisition(check, output);
        }

        /// <summary>
        /// The output's Oid and Pid serve as index group and offset. Module outputs are not
        /// historical here and cover the full long range.
        /// </summary>
        private EngineAcquisition GetAcquisition(IModule module, IModuleOutput output)
        {
            return new EngineAcquisition()
            {
                ByteSize = output.ByteSize,
                SymbolName = output.SymbolName,
                IndexGroup = output.Oid,
                IndexOffset = output.Pid,
                TypeGuid = output.TypeGuid,
                TypeName = output.TypeName,
                IsArray = output.IsArray,
                IsHistorical = false,
                Start = long.MinValue,
                End = long.MaxValue,
                ArrayLength = output.NumSubSymbols,
                SamplingContext = module.SamplingContext,
                OversamplingMode = output.OversamplingMode,
                IsEnum = output.IsEnum,
                EnumInfos = output.EnumInfos
            };
        }

        protected override void Container_SubContentChanged(object sender, ContentChangedEventArgs e)
        {
            base.Container_SubContentChanged(sender, e);

            // Input pointers removed from the container drop their links after the base has
            // processed the change.
            foreach (var item in e.Removed.OfType<IModuleInputPointer>())
            {
                item.RemoveLink();
            }
        }

        protected override void PipelineInvoker_PipelineInvoke(object sender, InvokePipelineArgs e)
        {
            // A sender that is not an IPipelineInvoker throws. Each argument pair is then
            // dispatched in enumeration order, and reasons without a case are ignored.
            if (!(sender is IPipelineInvoker invoker))
                throw new EngineException("Pipeline invoker is of invalid type");

            foreach (var item in e.Arguments)
            {
                this.InvokeAction(invoker, item.Key, item.Value);
            }
        }

        private void InvokeAction(IPipelineInvoker invoker, PipelineInvokation reason, object arg)
        {
            switch (reason)
            {
                case PipelineInvokation.Reset:
                    Action_Reset(invoker, arg);
                    break;
                case PipelineInvokation.GetCallbacks:
                    Action_GetCallbacks(invoker);
                    break;
                case PipelineInvokation.InvokeCallback:
                    Action_InvokeCallback(invoker, arg);
                    break;
                case PipelineInvokation.WriteParameter:
                    Action_WriteParameter(invoker, arg);
                    break;
                case PipelineInvokation.GetAcquisition:
                    Action_GetAcquisition(invoker, arg);
                    break;
                default:
                    break;
            }
        }

        public void Action_Reset(IPipelineInvoker invoker, object arg)
        {
            if (!invoker.Implement_Reset)
                throw new EngineException($"Invoker {invoker} must implement IMeasReset");

            if (State != ObjectState.Op)
                throw new EngineException($"{this} must be in OP state.");

            ResetModule(invoker.Id, arg);
        }

        private void ResetModule(uint objectId, object arg)
        {
            // A string argument selects ResetExModule with that string; any other argument, null
            // included, resets the whole module. A missing MOC or client skips the call silently.
            var mx = arg as string;
            if (mx != null)
                MOC?.PipelineClient?.ResetExModule(objectId, mx);
            else
                MOC?.PipelineClient?.ResetModule(objectId);
        }
        public void Action_GetCallbacks(IPipelineInvoker invoker)
        {
            // Only Module invokers are served; other invokers are ignored. The XML is passed to
            // AddCallbacks even when no client exists and it is null.
            if (invoker is Module mix)
            {
                if (!mix.Implement_Callbacks)
                    throw new EngineException($"Invoker {invoker} must implement IMeasCallbacks");

                var xml = MOC?.PipelineClient?.GetCallbacks(mix.Id);
                mix.AddCallbacks(xml);
            }

        }
        public void Action_InvokeCallback(IPipelineInvoker invoker, object arg)
        {
            // Without a client this throws before any callback is examined.
            var client = MOC?.PipelineClient ?? throw new EngineException($"Invoker {invoker} is not instanciated properly.");

            if (invoker is Module mix)
            {
                if (!mix.Implement_Callbacks)
                    throw new EngineException($"Invoker {invoker} must implement IMeasCallbacks");

                if (arg is SingleCallback cb)
                {
                    // The binary call is used as soon as any expected result value is binary.
                    if (cb.Result.Values.Any(res => res.IsBinary))
                    {
                        var res = client.InvokeCallbackBinary
                          (mix.Id, cb.Id, cb.MemberId.IdxGrp, cb.MemberId.IdxOffs, cb.GetArguments(), cb.ExpectedSize);
                        cb.AddResponse(res);
                    }
                    else
                    {
                        var res = client.InvokeCallback
                          (mix.Id, cb.Id, cb.MemberId.IdxGrp, cb.MemberId.IdxOffs, cb.GetArguments(), cb.ExpectedSize);
                        cb.AddResponse(res);

                    }

                }
                else if (arg is IEnumerable<ICallback> src)
                {
                    var callbacksCount = mix.CallbackCount;
                    var inv = new List<TwinCAT.Measurement.Server.Client.InvokeCallbackIndication>();
                    // One indication is built per SingleCallback, in the order of src; other
                    // ICallback types are left out.
                    foreach (var callback in src.OfType<SingleCallback>())
                    {
                        bool isBinary = callback.Result.Values.Any(r => r.IsBinary);
                        inv.Add(new Server.Client.InvokeCallbackIndication(callback.MemberId.IdxGrp, callback.MemberId.IdxOffs, callback.Id, callback.Name, callback.ExpectedSize, isBinary));

                    }
                    if (client.TryInvokeCallbacks(mix.Id, inv.ToArray(), out Server.Client.PayloadContent[] results))
                    {
                        int index = 0;
                        // Results are matched by position, and the same OfType filter keeps the
                        // indexes aligned: for example, the third SingleCallback gets results[2].
                        // A result of another type leaves that callback without a response.
                        foreach (var item in src.OfType<SingleCallback>())
                        {
                            if (results[index] is Server.Client.InvokeCallbackResponse jsonInvkRes)
                            {
                                item.AddResponse(jsonInvkRes.CallbackRes);
                            }
                            if (results[index] is Server.Client.InvokeBinaryCallbackResponse binInvkRes)
                            {
                                item.AddResponse(binInvkRes.CallbackRes);
                            }
                            index++;
                        }
                    }
                    else
                    {
                        // If the batch call fails, every SingleCallback gets the same error
                        // response.
                        foreach (var item in src.OfType<SingleCallback>())
                        {
                            item.AddErrorResponse("Error on callback invokation.");
                        }
                    }
                }
            }

        }
        public void Action_WriteParameter(IPipelineInvoker invoker, object arg)
        {
            // Needs an engine object and parameter arguments; any other combination does nothing.
            if (invoker is IEngineObject obj)
            {
                if (arg is ObjectParameterValueEventArgs paramArg)
                {
                    MOC.PipelineClient.WriteObjectParameter(obj.Id, paramArg.ParameterId, paramArg.Value);
                }
            }
        }
        public void Action_GetAcquisition(IPipelineInvoker invoker, object arg)
        {
            if (arg is AcquisitionEventArgs acquisEvArgs)
            {

                if (invoker is IModule_Internal ain)
                {
                    if (acquisEvArgs.Target is IModuleOutput output)
                    {
                        acquisEvArgs.Acquisition = this.GetAcquisition(ain, output);
                    }
                }

                // Checked regardless of the invoker; targets of neither kind leave Acquisition
                // unchanged.
                if (acquisEvArgs.Target is Input_Mapping mapIn)
                {
                    acquisEvArgs.Acquisition = this.GetAcquisition(mapIn);
                }
            }
        }

        #endregion

        #region Publics

        #region Transaction

        public bool Start()
        {
            try
            {
                // Everything first drops to PreOp, so a start begins from the same baseline
                // whatever state an earlier run left. SetSafeOp then creates the MOC client and
                // reads the Port.
                ResetPreOp<IModule_Internal>();
                ResetPreOp<ResultHandler>();
                ResetPreOp();
                SetSafeOp();

                if (InputMapping == null && CycleTime == 0)
                {
                    this.RaiseMessage($"No InputMapping on pipeline '{this.Name}', Cycletime is set to default '{_DefaultCycletime / 1e+6}ms.", MessageEventArgs.MessageType.Message);
                    CycleTime = _DefaultCycletime;
                }

                CreateTimeLinks();

                SetOp<Stage>();

                InputMapping?.SetSafeOp();
                InputMapping?.SetOp();

                ActivateLinks();

                SetSafeOp<DataPool>();
                SetSafeOp<VirtualMachine>();
                SetSafeOp<Trigger>();
                SetSafeOp<IModule_Internal>();
                SetSafeOp<ResultHandler>();
                SetSafeOp<ILoggerBase>();
                SetSafeOp<ITriggerAction_BaseInternal>();



                // Placed between the two phases: every member is already in SafeOp, the pipeline
                // client exists, and nothing has entered Op yet.
                GenereateSymbolic();

                SetOp<VirtualMachine>();
                SetOp<Trigger>();
                SetOp<ITriggerAction_BaseInternal>();
                SetOp<IModule_Internal>();
                SetOp<ResultHandler>();
                SetOp<ILoggerBase>();
                // The pipeline itself is left in SafeOp; Run puts it into Op.
                return true;
            }
            catch (Exception ex)
            {
                // A failure is reported, Reanimate rebuilds the SafeOp baseline, and false is
                // returned.
                this.RaiseMessage($"Failed to start pipeline '{Name}': {ex.Message}.", MessageEventArgs.MessageType.Error);
                Reanimate();
                return false;
            }
        }

        internal void CreateTimeLinks()
        {
            var list = InputMapping?.TimeLines?.ToList();
            if (list == null || list.Count == 0) return;

            // The timeline with the longest DataContext cycle time is handed to each stage along
            // with the whole list; without timelines nothing is linked.
            var maxTimeline = list.MaxOrDefault(x => x.DataContext.CycleTime);
            foreach (var stage in this.Stages)
            {
                stage.CreateTimeLinks(list, maxTimeline);
            }
        }


        public bool Run()
        {
            try
            {
                // Data pools enter Op before the pipeline, and the pipeline's own entry into Op
                // starts the status watch through OnAfterStateChange.
                SetOp<DataPool>();
                // _BreakMode mirrors the start-in-break-mode flag sent at creation, so the first
                // Break or Resume matches it.
                _BreakMode = MOC.StartInBreakmode;

                SetSafeOp();
                SetOp();
                return true;
            }
            catch (Exception ex)
            {
                this.RaiseMessage($"Failed to run pipeline '{Name}': {ex.Message}.", MessageEventArgs.MessageType.Error);
                Reanimate();
                return false;
            }
        }

        public void Break(uint timeout = 1000)
        {
            try
            {
                // Repeated calls while paused do nothing; a failed pause is reported and the flag
                // cleared.
                if (_BreakMode) return;

                Env?.RuntimeClient.Pause_Pipeline(this.Id, timeout);
                _BreakMode = true;
            }
            catch (Exception ex)
            {
                this.RaiseMessage($"Break pipeline failed: " + ex.Message, MessageEventArgs.MessageType.Error);
                _BreakMode = false;
            }
        }

        public void Resume(uint timeout = 1000)
        {
            try
            {
                // Does nothing unless paused; on failure the flag is cleared as well.
                if (!_BreakMode) return;
                Env?.RuntimeClient.Resume_Pipeline(this.Id, timeout);
                _BreakMode = false;
            }
            catch (Exception ex)
            {
                this.RaiseMessage($"Resume pipeline failed: " + ex.Message, MessageEventArgs.MessageType.Error);
                _BreakMode = false;
            }
        }

        public void Finish(uint timeout = 1000)
        {
            // A paused pipeline is resumed first, then the client is told to finish. This needs
            // the client, so the pipeline must be in SafeOp or above.
            if (_BreakMode)
            {
                Resume(timeout);
            }
            MOC.PipelineClient.Finish();
        }

        public void Stop()
        {
            // The pipeline leaves Op first, which stops its status watch; the members then go down
            // to SafeOp in the order below.
            ResetSafeOp();

            ResetSafeOp<ITriggerAction_BaseInternal>();
            ResetSafeOp<ILoggerBase>();
            ResetSafeOp<Trigger>();
            ResetSafeOp<VirtualMachine>();
            ResetSafeOp<DataPool>();
            ResetSafeOp<IModule_Internal>();
            ResetSafeOp<ResultHandler>();
            ResetSafeOp<Stage>();

            ResetInputMappings();

            DeactivateLinks();
            RemoveTimeLinks();

            // Only these member kinds go on to PreOp. Modules, result handlers and stages stay in
            // SafeOp until Start or Reanimate resets them.
            ResetPreOp<ITriggerAction_BaseInternal>();
            ResetPreOp<ILoggerBase>();
            ResetPreOp<Trigger>();
            ResetPreOp<VirtualMachine>();
            ResetPreOp<DataPool>();
        }

        internal void Reanimate()
        {
            // Brings every member kind down to PreOp, mapping included, then rebuilds the SafeOp
            // baseline for the pipeline, stages, modules and result handlers. Start and Run call
            // it after a failure.
            ResetSafeOp();

            ResetSafeOp<ITriggerAction_BaseInternal>();
            ResetSafeOp<ILoggerBase>();
            ResetSafeOp<Trigger>();
            ResetSafeOp<VirtualMachine>();
            ResetSafeOp<DataPool>();
            ResetSafeOp<IModule_Internal>();
            ResetSafeOp<ResultHandler>();
            ResetSafeOp<Stage>();

            DeactivateLinks();
            RemoveTimeLinks();

            ResetPreOp<ITriggerAction_BaseInternal>();
            ResetPreOp<ILoggerBase>();
            ResetPreOp<Trigger>();
            ResetPreOp<VirtualMachine>();
            ResetPreOp<DataPool>();

            ResetInputMappings();
            ResetPreOp<IModule_Internal>();
            ResetPreOp<ResultHandler>();
            ResetPreOp<Stage>();
            ResetPreOp();
            SetSafeOp();

            SetSafeOp<Stage>();
            SetSafeOp<Module>();
            SetSafeOp<ResultHandler>();
        }

        internal void RemoveTimeLinks()
        {
            // Clears the timeline link of every Module at any depth; it is the counterpart of
            // CreateTimeLinks in Stop and Reanimate.
            foreach (var item in SubMemberRecursive.OfType<Module>())
            {
                item.Timeline?.RemoveLink();
            }
        }

        private void DeactivateLinks()
        {
            foreach (var item in SubMemberRecursive.OfType<Module>())
            {
                item.DeactivateLinks();
            }
        }
        #endregion

        #endregion
    }
}
