/*
 * Abstract container that owns modules, stages, triggers and result handlers, all held in the base
 * class's SubMember list and picked out by type on each read. Each Create method builds a member,
 * stores it through Add, and Add calls OnMemberAdded, which links the member back to this
 * container and subscribes its pipeline requests. A sampling context flows downward: setting it
 * checks it against the upper context, then pushes it to every module and makes it the upper
 * context of every stage before raising SamplingContextChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine {
    /// <summary>
    /// Implements the context of an object
    /// </summary>
    internal abstract class EngineObjectContainer<T> : EngineContainer<T>, IEngineObjectContainer where T: MeasurementObjectContent
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="EngineObjectContainer{T}"/> class.
        /// </summary>
        /// <param name="env">The environment.</param>
        /// <param name="title">The title.</param>
        /// <param name="contextHandler">The context handler.</param>
        internal EngineObjectContainer(Environment env, string title, AdsContextHandler contextHandler)
            : base(env, title)
        {
            this.ContextHandler = contextHandler;
        }

        /// <summary>
        /// Gets or sets the context handler.
        /// </summary>
        /// <value>The context handler.</value>
        protected AdsContextHandler ContextHandler { get; set; }

        SamplingContext _SamplingContext;

        /// <summary>
        /// Gets or sets the sampling context.
        /// </summary>
        /// <value>The sampling context.</value>
        public SamplingContext SamplingContext {
            get {
                return _SamplingContext;
            }
            set {
                // The getter returns the stored field, so assigning an equal value does nothing:
                // no propagation and no event.
                if (SamplingContext.Equals(value))
                    return;
                // A context that fails validation is dropped silently, with no exception, and the
                // old context stays.
                if (OnValidateSamplingContext(value)) {
                    _SamplingContext = value;
                    OnSamplingContextChanged();
                }
            }
        }

        private protected bool OnValidateSamplingContext(SamplingContext context) {
            // The cycle time may not be shorter than the upper context's. With an upper cycle of
            // 10, a value of 5 is rejected and 20 is accepted.
            return context.CycleTime >= UpperContext.CycleTime;
        }

        /// <summary>
        /// Occurs when the sampling context was changed.
        /// </summary>
        public event EventHandler<ValueEventArgs<SamplingContext>> SamplingContextChanged;

        /// <summary>
        /// This method gets called when the sampling context changed.
        /// </summary>
        protected virtual void OnSamplingContextChanged() {
            // Each module must implement ISamplingPromoter, or this cast throws
            // InvalidCastException.
            foreach (var child in this.Modules) {
                ((ISamplingPromoter)child).SamplingContext = this.SamplingContext;
            }

            // Stages take this context as their upper context, so a change spreads down one level
            // per container.
            foreach (var child in Stages) {
                child.UpperContext = this.SamplingContext;
            }

            // Subscribers are notified only after all children already hold the new context.
            SamplingContextChanged?.Invoke(this, new ValueEventArgs<SamplingContext>(this.SamplingContext));
        }

        /// <summary>
        /// Gets or sets the upper context.
        /// </summary>
        /// <value>The upper context.</value>
        public SamplingContext UpperContext {
            get {
                return _UpperContext;
            }
            set {
                // An equal value is ignored, so OnUpperContextChanged runs only on a real change.
                if (_UpperContext.Equals(value))
                    return;
                _UpperContext = value;
                OnUpperContextChanged();
            }
        }

        private protected virtual void OnUpperContextChanged() {
            // A sampling cycle faster than the new upper one is replaced by the upper context
            // itself. This goes through the property setter, so it passes validation and
            // propagates. With sampling 10 and a new upper 20, sampling becomes the upper context;
            // with sampling 30, nothing changes.
            if (this.SamplingContext.CycleTime < UpperContext.CycleTime)
                this.SamplingContext = UpperContext;

        }

        SamplingContext _UpperContext;

        #region Modules

        IEnumerable<IModule> IEngineObjectContainer.Modules
        {
            get { return Modules; }
        }

        /// <summary>
        /// Gets the modules.
        /// </summary>
        /// <value>The modules.</value>
        public IEnumerable<IModule_Internal> Modules {
            // Filtered from SubMember on each enumeration, so the result always reflects current
            // membership.
            get { return SubMember.OfType<IModule_Internal>(); }
        }

        public IEnumerable<ResultHandler> ResultHandler {
            get {
                return SubMember.OfType<ResultHandler>();
            }
        }

        IModule IEngineObjectContainer.CreateModule(IModuleInfo moduleInfo, byte[] initData)
        {
            return CreateModule(moduleInfo, initData);
        }

        /// <summary>
        /// Adds a module to the configuration.
        /// </summary>
        /// <param name="moduleInfo">The module information.</param>
        /// <returns>IModule.</returns>
        /// <exception cref="TwinCAT.Measurement.Engine.EngineException">Could not 'AddModule' to configuration.</exception>
        public IModule CreateModule(IModuleInfo moduleInfo, byte[] initData = null) {
            // Dispatch is on the runtime type; any other info type yields null without an error.
            if (moduleInfo is ModuleInfo)
                return CreateModule((ModuleInfo)moduleInfo, initData);
            if (moduleInfo is LoggerBaseModuleInfo)
                return CreateLoggerModule((LoggerBaseModuleInfo)moduleInfo, initData);
            return null;
        }

        private IModule CreateModule(ModuleInfo moduleInfo, byte[] initData = null) { 
            try {
                // The driver is loaded before the module is built, so a driver failure leaves
                // nothing added.
                this.Env.LoadDriver(moduleInfo);
                Module result = new Module(this.Env, moduleInfo, this.Id, initData);
                SetModuleName(result);
                Add(result);
                return result;
            }
            catch (Exception ex) {
                EngineException exception = new EngineException("Could not 'AddModule' to configuration.", ex);
                // The failure is reported to Errorhandler and then rethrown, unlike the logger
                // path, which returns null.
                Errorhandler(exception);
                throw exception;
            }
        }

        private void SetModuleName(IModule_Internal module)
        {
            // A name clash with another module (different Id) appends the count of existing
            // modules with the same Clsid. The new module is not yet added, so with two "Scope"
            // modules of that class present, the new one becomes "Scope[2]".
            if (Modules.Any(a => a.Name == module.Name && a.Id != module.Id))
            {
                if (module is EngineMemberBase engineMember)
                    engineMember.Name = $"{module.Name}[{Modules.Where(a => a.ModuleInfo.Clsid == module.ModuleInfo.Clsid).Count()}]";
            }
        }

        /// <summary>
        /// Moves the module.
        /// </summary>
        /// <param name="module">The module info.</param>
        /// <param name="target">The target.</param>
        public void MoveModule(IModule module, IEngineObjectContainer target)
        {
            // The target must implement IInternalEngineContainer, or the cast throws.
            Move(module, (IInternalEngineContainer)target);
        }

        public void RemoveModule(IModule module)
        {
            Remove(module);
        }

        /// <summary>
        /// Creates the logger module.
        /// </summary>
        /// <param name="modInfo">The mod information.</param>
        /// <returns>IModule.</returns>
        private IModule CreateLoggerModule(LoggerBaseModuleInfo modInfo, byte[] initData)
        {
            try {
                // Errors here are reported and null is returned instead of an exception.
                ILoggerModule_Internal result = LoggerFactory.CreateLoggerModule(Env, modInfo, this.Id,initData);
                SetModuleName(result);
                Add(result);
                return result;
            }
            catch (Exception ex) {
                EngineException exception = new EngineException("Could not 'AddModule' to configuration.", ex);
                Errorhandler(exception);
                return null;
            }
        }
        #endregion

        #region Stage
        IEnumerable<IStage> IEngineObjectContainer.Stages
        {
            get { return Stages; }
        }

        /// <summary>
        /// Gets the stages.
        /// </summary>
        /// <value>The stages.</value>
        public IEnumerable<Stage> Stages
        {
            get { return SubMember.OfType<Stage>(); }
        }

        IStage IEngineObjectContainer.CreateStage(string name, long cycleTime)
        {
            return CreateStage(name, cycleTime);
        }

        /// <summary>
        /// Creates the stage.
        /// </summary>
        /// <param name="stageName">Name of the stage.</param>
        /// <returns>Stage.</returns>
        public Stage CreateStage(string stageName, long cycleTime = 0)
        {
            // The stage gets this container's Id and the shared context handler. A cycle time of 0
            // leaves it without a free context.
            Stage result = new Stage(Env, Id, stageName, ContextHandler);
            if(cycleTime != 0)
                result.SetFreeContext(cycleTime);

            Add(result);
            return result;
        }

        public void RemoveStage(IStage stage)
        {
            Remove(stage);
        }

        public void MoveStage(IStage stage, IEngineObjectContainer target)
        {
            Move(stage, (IInternalEngineContainer)target);
        }
        #endregion

        #region Trigger
        /// <summary>
        /// Incremented in OnMemberAdded for each trigger added and never decremented.
        /// </summary>
        int _triggerNumber;

        IEnumerable<ITrigger> IEngineObjectContainer.Triggers
        {
            get { return Triggers; }
        }
        /// <summary>
        /// Gets the triggers.
        /// </summary>
        /// <value>The triggers.</value>
        public IEnumerable<Trigger> Triggers
        {
            get
            {
                return SubMember.OfType<Trigger>();
            }
        }

        ITrigger  IEngineObjectContainer.CreateTrigger(Server.Client.TriggerFlags flags, Server.Client.TriggerType type, string customScript)
        {
            return CreateTrigger(flags, type, customScript);
        }

        /// <summary>
        /// Creates the trigger.
        /// </summary>
        /// <param name="flags">The flags.</param>
        /// <param name="type">The type.</param>
        /// <returns>Trigger.</returns>
        public Trigger CreateTrigger(Server.Client.TriggerFlags flags = TriggerFlags.None, Server.Client.TriggerType type = TriggerType.Intern, string customScript = null)
        {
            // Trigger numbers follow the count of triggers ever added here, so a removal never
            // frees a number for reuse.
            int tNum = Math.Max(_triggerNumber, SubMember.OfType<Trigger>().Count()) + 1;

            // With three triggers added and one later removed, tNum is max(3, 2) + 1 = 4. The
            // config carries this container's name and Id.
            TriggerConfig trigInfo = new TriggerConfig(Name, Id, flags, type, null, tNum,customScript);
            Trigger result = new Trigger(Env, trigInfo);
            Add(result);
            return result;
        }

        public void RemoveTrigger(ITrigger trigger)
        {
            Remove(trigger);
        }

        public void MoveTrigger(ITrigger trigger, IEngineObjectContainer target)
        {
            Move(trigger, (IInternalEngineContainer)target);
        }

        #endregion

        #region Remove/Move


        /// <summary>
        /// Sets the caller, counts triggers and subscribes pipeline requests before the base
        /// addition. A module's callbacks are fetched only after the base class has added it.
        /// </summary>
        protected  override void OnMemberAdded(IEngineMember member)
        {
            if (member is IControlEngineObject ctrl)
                ctrl.SetCaller(this);

            if (member is Trigger)
                _triggerNumber++;

            if (member is IPipelineInvoker invoker)
                invoker.PipelineInvoke += PipelineInvoker_PipelineInvoke;

            base.OnMemberAdded(member);
            if (member is Module module)
                module.GetCallbacks();
        }

        /// <summary>
        /// Derived containers decide how a member's pipeline request is handled. The same method is
        /// subscribed and unsubscribed, so removal detaches it.
        /// </summary>
        protected abstract void PipelineInvoker_PipelineInvoke(object sender, InvokePipelineArgs e);

        protected override void OnMemberRemoved(IEngineMember member)
        {
            // Unsubscribing before the base removal stops a removed member from reaching this
            // container.
            if (member is IPipelineInvoker invoker)
                invoker.PipelineInvoke -= PipelineInvoker_PipelineInvoke;

            base.OnMemberRemoved(member);
        }
        #endregion
    }
}
