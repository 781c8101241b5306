/*
 * A stage groups the modules, data pools, loggers, result handlers and sub-stages of one task and
 * decides which sampling context they run in. A selected data context sets the context directly. A
 * link data context, the fastest context reported by the sampling promoter members, applies when
 * nothing is selected. A free cycle time or the upper stage's context serves as fallback. Every
 * context change updates the client object and renames the stage. Members get the current context
 * when added. Collected linked contexts are passed upward through this stage's own
 * LinkedContextsChanged event, and CreateTimeLinks hands a timeline down the stage tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privalix.TwinCAT.TypeSystem;
using TwinCAT.Ads;
using TwinCAT.Measurement.Engine;
using TwinCAT.Measurement.Engine.Helper;

namespace TwinCAT.Measurement.Engine
{
    using TwinCAT.Ads.SumCommand;
    using TwinCAT.Measurement.Server.Client;
    using TwinCAT.Measurement.Server.Client.Helper;

    internal partial class Stage
        : EngineObjectContainer<MOC_Stage>, IStage, IPipelineInvoker, IEngineObject, ISamplingPromoter, IGenerateAdsSymbolInfo
    {
        /// <summary>
        /// Timeline picked by the last CreateTimeLinks call. It stays null until that call, and
        /// CreateResultHandler passes it to each new result handler.
        /// </summary>
        private Input_Mapping _SelectedTimeline;

        #region Data Context
        private IDataContext _SelectedDataContext;

        private IDataContext _LinkDataContext;
        /// <summary>
        /// Contexts collected from sampling promoter members and reported upward through
        /// LinkedContexts. The fastest of them becomes LinkDataContext unless a free context is in
        /// use.
        /// </summary>
        private protected List<IDataContext> _LinkedContexts;
        #endregion

        /// <summary>
        /// The base name joins the stage name with the task id as eight-digit uppercase hex, e.g.
        /// stage "Main" on task 0x1A gives "Stage_Main@0000001A". The stage starts in the handler's
        /// base context and listens for base tick changes until Dispose.
        /// </summary>
        internal Stage(Environment env, uint taskId, string stageName, AdsContextHandler contextHandler)
            : base(env, $"Stage_{stageName}@{taskId:X8}", contextHandler)
        {
            this.TaskId = taskId;
            this.StageName = stageName;
            this.SamplingContext = this.ContextHandler.BaseContext;
            this._LinkedContexts = new List<IDataContext>();
            this.ContextHandler.BaseTickChanged += ContextHandler_BaseTickChanged;
            // TaskId, StageName and SamplingContext are already assigned here, and CreateMOC
            // builds the client object from them.
            this.InitMOC(true);
        }

        #region IPipelineInvoker
        public event EventHandler<InvokePipelineArgs> PipelineInvoke;

        public new void InvokePipeline(PipelineInvokation reason, object arg = null)
        {
            PipelineInvoke?.Invoke(this, new InvokePipelineArgs(reason, arg));
        }

        public void InvokePipeline(params KeyValuePair<PipelineInvokation, object>[] args)
        {
            PipelineInvoke?.Invoke(this, new InvokePipelineArgs(args));
        }

        /// <summary>
        /// Passes an invocation received here on to this stage's own subscribers, keeping the
        /// original sender instead of the stage.
        /// </summary>
        protected override void PipelineInvoker_PipelineInvoke(object sender, InvokePipelineArgs e)
        {
            this.PipelineInvoke?.Invoke(sender, e);
        }

        bool IPipelineInvoker.Implement_Reset
            => true;
        #endregion
        #region IDataContextMember
        public IDataContext SelectedDataContext
        {
            get => this._SelectedDataContext;
            set
            {
                // While the client object is in Op, the change is reported through Errorhandler
                // and the old value is kept. A non-null context that is disabled is ignored
                // without a report. Clearing only unsubscribes: SamplingContext keeps what the old
                // context produced, because OnSelectedDataContextChanged acts only on a non-null
                // context.
                if (MOC.State == ObjectState.Op)
                {
                    Errorhandler(new Exception("Cannot update the selected context in Run Mode"));
                    return;
                }
                if (this._SelectedDataContext != value) {
                    if(value == null || value.Enabled)
                    {
                        // unregister old selected context
                        if (this._SelectedDataContext != null)
                        {
                            // Unsubscribing first stops a replaced context from still driving this
                            // stage's sampling.
                            this._SelectedDataContext.PropertyChanged -= SelectedDataContext_EnabledChanged;
                        }

                        // set new context
                        this._SelectedDataContext = value;

                        // update sampling context
                        OnSelectedDataContextChanged();
                    }
                } 
            }
        }

        private void OnSelectedDataContextChanged()
        {
            // register new context
            if(this.SelectedDataContext != null)
            {
                this.SelectedDataContext.PropertyChanged += SelectedDataContext_EnabledChanged;
                // A selected context sets SamplingContext directly, overriding any link, upper or
                // free context.
                this.SamplingContext = this.ContextHandler.UpdateOrCreate(this._SelectedDataContext.Id, this._SelectedDataContext.CycleTime);
            }
        }

        private void SelectedDataContext_EnabledChanged(object sender, PropertyChangedArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(IDataContext.Enabled):
                    if (sender == this.SelectedDataContext)
                    {
                        if (!this.SelectedDataContext.Enabled)
                        {
                            // Clearing goes through the setter, so it unsubscribes, and in Op it
                            // is refused and reported instead.
                            this.SelectedDataContext = null;
                        }
                    }
                    break;
                case nameof(IDataContext.CycleTime):
                    // A cycle time change re-resolves the context for the same id with the new
                    // cycle time.
                    this.SamplingContext = this.ContextHandler.UpdateOrCreate(this._SelectedDataContext.Id, this._SelectedDataContext.CycleTime);
                    break;
                default:
                    break;
            }
        }

        public IDataContext LinkDataContext
        {
            get => this._LinkDataContext;
            set
            {
                // The guards match SelectedDataContext: the change is refused in Op, disabled
                // contexts are ignored, and clearing leaves SamplingContext unchanged.
                if (MOC.State == ObjectState.Op)
                {
                    Errorhandler(new Exception("Cannot update the selected context in Run Mode"));
                    return;
                }
                if (this._LinkDataContext != value)
                {
                    if(value == null || value.Enabled)
                    {
                        // unregister old context
                        if (this._LinkDataContext != null)
                        {
                            this._LinkDataContext.PropertyChanged -= LinkDataContext_PropertyChanged;
                        }

                        // set new context
                        this._LinkDataContext = value;

                        // update sampling context
                        this.OnLinkDataContextChanged();
                    }
                }
            }
        }

        private void OnLinkDataContextChanged()
        {
            // register new context
            if (this.LinkDataContext != null)
            {
                this.LinkDataContext.PropertyChanged += LinkDataContext_PropertyChanged;
                // update sampling context immediately
                if (this.SelectedDataContext == null)
                {
                    // A link context sets SamplingContext only when no context is selected, so the
                    // selected one keeps precedence.
                    this.SamplingContext = this.ContextHandler.UpdateOrCreate(this._LinkDataContext.Id, this._LinkDataContext.CycleTime);
                }
            }
        }

        private protected override void OnUpperContextChanged()
        {
            base.OnUpperContextChanged();
            // The upper stage's context is the last fallback, used only when no free, selected or
            // link context applies.
            if(!UseFreeContext && this.LinkDataContext == null && this.SelectedDataContext == null)
            {
                this.SamplingContext = UpperContext;
            }
        }
        
        private void LinkDataContext_PropertyChanged(object sender, PropertyChangedArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(IDataContext.Enabled):
                    if (sender == this.LinkDataContext)
                    {
                        if (!this.LinkDataContext.Enabled)
                        {
                            this.LinkDataContext = null;
                        }
                    }
                    break;
                case nameof(IDataContext.CycleTime):
                    // Cycle time changes of the link context are ignored while a free or selected
                    // context is in use.
                    if (!this.UseFreeContext && this.SelectedDataContext == null)
                    {
                        this.SamplingContext = this.ContextHandler.UpdateOrCreate(this._LinkDataContext.Id, this._LinkDataContext.CycleTime);
                    }
                    break;
                default:
                    break;
            }
        }

        #endregion

        public uint TaskId { get; private set; }

        internal string StageName { get; private set; }

        /// <summary>
        /// Set by SetFreeContext. While it is true, upper-context changes and link-context cycle
        /// time changes no longer move SamplingContext, and collected contexts no longer choose
        /// LinkDataContext.
        /// </summary>
        internal bool UseFreeContext { get; private set; }

        protected override void OnSamplingContextChanged()
        {
            // The null-conditional skips the client update while MOC is unset, as it still is when
            // the constructor assigns the base context. The client object is updated before the
            // stage is renamed after the new cycle time.
            this.MOC?.SetSamplingContext(this.SamplingContext, Env);
            this.SetName();
            base.OnSamplingContextChanged();
        }

        #region DataPool
        public IEnumerable<IDataPool> DataPools
            => this.SubMember.OfType<IDataPool>();
        #endregion
        #region TriggerAction

        public void Reset()
        {
            // Sends a reset with no argument to the subscribers of PipelineInvoke.
            this.InvokePipeline(PipelineInvokation.Reset, null);
        }
        #endregion

        private protected override MOC_Stage CreateMOC()
            => new MOC_Stage(TaskId, StageName, SamplingContext);

        protected override void OnMemberAdded(IEngineMember member)
        {
            // A member can match several cases. A sub-stage is also a sampling promoter, so it
            // gets this context both as UpperContext and as SamplingContext, and its
            // linked-context changes are followed.
            if (member is Stage subStage)
                subStage.UpperContext = this.SamplingContext;

            if (member is IModule_Internal module)
                module.SamplingContext = this.SamplingContext;

            if (member is ISamplingPromoter samplePro)
            {
                samplePro.LinkedContextsChanged += Module_LinkedContextsChanged;
                samplePro.SamplingContext = this.SamplingContext;
            }

            base.OnMemberAdded(member);
        }

        protected override void OnMemberRemoved(IEngineMember member)
        {
            // Calling with null adds nothing and only drops a collected context that no remaining
            // member reports.
            if (member is ISamplingPromoter samplePro)
            {
                samplePro.LinkedContextsChanged -= Module_LinkedContextsChanged;
                OnSamplingPromoterContextsChanged(null);
            }
            base.OnMemberRemoved(member);
        }

        private void Module_LinkedContextsChanged(object sender, EventArgs e)
        {
            if(sender is ISamplingPromoter mod)
            {
                OnSamplingPromoterContextsChanged(mod);
            }
        }

        private void OnSamplingPromoterContextsChanged(ISamplingPromoter samplingPro)
        {
            // This is null when called for a removal. Except also drops duplicates, so each
            // context is added once.
            var newContexsts = samplingPro?.LinkedContexts.Except(this._LinkedContexts);

            // any new contexts
            if (newContexsts != null && newContexsts.Any())
            {
                // add new contexts
                _LinkedContexts.AddRange(newContexsts);
                OnLinkedContextsChanged();
            }

            // Only the first context that no member still reports is removed per call. Example:
            // collected {A, B} and the only member now reports {B, C}; C is added, then A is
            // removed, which leaves {B, C} and raises LinkedContextsChanged twice.
            var noContext = _LinkedContexts.Except(this.SubLinkedContexts).FirstOrDefault();
            if(noContext != null)
            {
                _LinkedContexts.Remove(noContext);
                OnLinkedContextsChanged();
            }
        }

        internal void SetFreeContext(long cycleTime)
        {
            // The selected context is cleared first, which is refused in Op. A free context is
            // then created through the three-argument UpdateOrCreate overload with this stage's
            // Id.
            this.SelectedDataContext = null;
            this.SamplingContext = this.ContextHandler.UpdateOrCreate(cycleTime, uint.MaxValue, this.Id);
            this.UseFreeContext = true;
        }

        internal void CreateTimeLinks(List<Input_Mapping> timeLines, Input_Mapping fallback)
        {
            _SelectedTimeline = null; // reset to force reinitialize
            // The selected context's timeline is looked up by BaseInput when that context is
            // linked, otherwise the link context's. A failed lookup gives null, not the fallback,
            // and the fallback applies only when neither context is linked.
            if (this.SelectedDataContext != null && this.SelectedDataContext.IsLinked)
            {
                var contextTimeline = this.SelectedDataContext.Timeline;
                _SelectedTimeline = timeLines.FirstOrDefault(tl => tl.BaseInput == contextTimeline);
            }
            else if (this.LinkDataContext != null && this.LinkDataContext.IsLinked)
            {
                var contextTimeline = this.LinkDataContext.Timeline;
                _SelectedTimeline = timeLines.FirstOrDefault(tl => tl.BaseInput == contextTimeline);
            }
            else
            {
                _SelectedTimeline = fallback;
            }

            // connect time results to result handler
            foreach (var res in this.ResultHandler)
            {
                // Every result handler, and every module that has a Timeline, receives the chosen
                // timeline, which may be null.
                res.SetTimeline(_SelectedTimeline);
            }

            // connect module time source
            foreach (var mod in this.Modules.OfType<Module>().Where(m => m.Timeline != null))
            {
                mod.Timeline.AddLink(_SelectedTimeline);
            }

            // connect sub stages
            foreach (var substage in this.Stages)
            {
                // Sub-stages get this stage's choice as their fallback, so an unlinked sub-stage
                // inherits the parent's timeline.
                substage.CreateTimeLinks(timeLines, _SelectedTimeline);
            }
        }


        public IDataPool CreateDataPool(uint samplesPerFrame = 1)
        {
            // Pools are numbered by the current count plus one: with two DataPool members, the new
            // pool gets 3.
            var dataPoolsCount = this.SubMember.OfType<DataPool>().Count();
            DataPoolConfig config = new DataPoolConfig(
                this.Id,
                this.StageName,
                samplesPerFrame,
                null,
                null,
                dataPoolsCount + 1,
                2,
                16u,
                31u
            );
            DataPool dp = new DataPool(this.Env, config);
            this.Add(dp);
            return dp;
        }

        public ILogger_MQTT CreateLogger(LoggerConfig_MQTT mqttLoggerConfig)
        {
            // Each CreateLogger overload builds its logger from the given config and adds it as a
            // member of this stage.
            Logger_MQTT lg = new Logger_MQTT(this.Env, mqttLoggerConfig);
            this.Add(lg);
            return lg;
        }

        public ILogger_ADS CreateLogger(LoggerConfig_ADS loggerConfig)
        {
            Logger_ADS lg = new Logger_ADS(this.Env, loggerConfig);
            this.Add(lg);
            return lg;
        }

        public ILogger_AnalyticsFile CreateLogger(LoggerConfig_AnalyticsFile config)
        {
            var lg = new Logger_AnalyticsFile(this.Env, config);
            this.Add(lg);
            return lg;
        }

        public IResultHandler CreateResultHandler(uint samplesPerBuffer = 1)
        {
            int resultHandlerCount = this.SubMember.OfType<ResultHandler>().Count();
            ResultHandlerConfig config = new ResultHandlerConfig(
                    this.Id,
                    this.StageName,
                    samplesPerBuffer,
                    null,
                    null,
                    resultHandlerCount + 1,
                    1000u,
                    31u
                );
            // Numbered like data pools. The handler gets the current cycle time and the timeline
            // from the last CreateTimeLinks, which is null if that call has not run yet.
            ResultHandler resultHandler = new ResultHandler(Env, config, this.SamplingContext.CycleTime, _SelectedTimeline);
            this.Add(resultHandler);
            return resultHandler;
        }

        internal IEnumerable<ReceiveGroup> InitSendGroups()
        {
            // An iterator: each data pool's client is initialised only as the caller enumerates,
            // and again on every enumeration.
            foreach (var item in this.DataPools.OfType<DataPool>())
            {
                yield return item.InitDataPoolClient();
            }
        }

        /// <summary>
        /// Distinct union of the contexts reported by direct sampling promoter members, used to
        /// find stale entries in _LinkedContexts.
        /// </summary>
        private protected IEnumerable<IDataContext> SubLinkedContexts
            => this.SubMember.OfType<ISamplingPromoter>().SelectMany(s => s.LinkedContexts).Distinct();
        #region ISamplePromoter
        public IEnumerable<IDataContext> LinkedContexts => this._LinkedContexts.AsEnumerable();
        public event EventHandler LinkedContextsChanged;

        private protected void RaiseLinkedContextsChanged()
        {
            LinkedContextsChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnLinkedContextsChanged()
        {
            // The event is raised before the link context changes, and also while a free context
            // is in use, so parent stages still collect these contexts. The link context becomes
            // the collected context with the smallest CycleTime, e.g. 2 over 10, and it still
            // passes the setter's Op and Enabled guards.
            this.RaiseLinkedContextsChanged();

            if (UseFreeContext)
                return;

            this.LinkDataContext = this._LinkedContexts.MinOrDefault(dc => dc.CycleTime);
        }
        #endregion

        #region IGenerateAdsSymbolInfo

        public void GenerateSymbolic(ITcAdsSymbolInfoGen symGen, int port)
        {
            // SubMemberRecursive reaches nested members, and each member that generates symbols
            // uses the same generator and port.
            foreach (var element in this.SubMemberRecursive.OfType<IGenerateAdsSymbolInfo>())
            {
                element.GenerateSymbolic(symGen, port);
            }
        }
        #endregion

        private void SetName()
        {
            // Example: stage "Main", task 0x1A and a cycle time that converts to 10 ms give
            // "Stage_Main_0000001A_10ms".
            this.Name = $"Stage_{this.StageName}_{this.TaskId:X8}_{TimeHelper.DcBaseToMs(this.SamplingContext.CycleTime)}ms";

        }

        protected override void OnBeforeStateChange(StateTransition stateTrans)
        {
            base.OnBeforeStateChange(stateTrans);

            // Result handlers are reset only after the base handling of the transition.
            if (stateTrans.IsResetPreOp())
            {
                foreach (var resultHandler in this.SubMember.OfType<ResultHandler>())
                {
                    resultHandler.ResetPreOp();
                }
            }

            if (stateTrans.IsResetSafeOp())
            {
                foreach (var resultHandler in this.SubMember.OfType<ResultHandler>())
                {
                    resultHandler.ResetSafeOp();
                }
            }
        }

        /// <summary>
        /// A free context faster than the new base tick falls back to the base context and is
        /// released; the UseFreeContext flag stays set.
        /// </summary>
        private void ContextHandler_BaseTickChanged(object sender, ValueEventArgs<long> e)
        {
            if (this.UseFreeContext)
            {
                // Example: a free cycle time of 5000 with a new base tick of 10000 switches to the
                // base context, while an equal or slower free context is kept.
                if (this.SamplingContext.CycleTime < e.Value)
                {
                    var freeContext = this.SamplingContext;
                    this.SamplingContext = this.ContextHandler.BaseContext;
                    // Only a free context that was left is released; the base context (mask 0)
                    // stays in the handler.
                    if (this.SamplingContext.Mask != freeContext.Mask)
                    {
                        this.ContextHandler.Remove(freeContext);
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            this.ContextHandler.BaseTickChanged -= ContextHandler_BaseTickChanged;
            // Unsubscribing first stops base tick changes from reaching a disposed stage. A free
            // context is released only when its mask differs from the base context's.
            if (this.UseFreeContext && this.SamplingContext.Mask != this.ContextHandler.BaseContext.Mask)
            {
                this.ContextHandler.Remove(this.SamplingContext);
            }
            base.Dispose(disposing);
        }
    }
}
