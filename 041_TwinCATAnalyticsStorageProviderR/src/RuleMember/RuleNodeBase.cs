using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using TwinCAT.Analytics.StorageProvider.Communication;
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;
using TwinCAT.IoT.Definition;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;
using TwinCAT.Measurement.Engine;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember
{
    /// <summary>
    /// Base class for all rule nodes (input, output, logic, trigger, condition).
    /// </summary>
    internal abstract class RuleNodeBase : RuleEngineMember
    {
        #region Fields

        private IStage _Stage;
        private TcIoTAlySPRuleNodeConfiguration _NodeConfig;
        private List<RuleEngineModule> _Modules = new List<RuleEngineModule>();
        private List<NodeInput> _Inputs = new List<NodeInput>();
        private List<NodeOutput> _Outputs = new List<NodeOutput>();
        private List<IModuleInputPointer> _EnableExecutionInputs = new List<IModuleInputPointer>();
        protected List<IEngineVariable> _EnableExecutionLinkSources = new List<IEngineVariable>();
        protected bool _LogicOperationCounterLinked = false;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="RuleNodeBase"/> class.
        /// </summary>
        /// <param name="env">Rule engine environment.</param>
        /// <param name="stage">Current execution stage.</param>
        /// <param name="nodeConfig">Node configuration data.</param>
        protected RuleNodeBase(IRuleEngineEnvironment env, IStage stage, TcIoTAlySPRuleNodeConfiguration nodeConfig)
            : base(env)
        {
            MemberID = nodeConfig.NodeID;

            _Stage = stage;
            _NodeConfig = nodeConfig;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the unique node identifier.
        /// </summary>
        public int NodeID => MemberID;

        /// <summary>
        /// Gets the current execution stage.
        /// </summary>
        protected IStage Stage
        {
            get { return _Stage; }
            private set
            {
                if (_Stage != value)
                {
                    _Stage = value;

                }
            }
        }

        /// <summary>
        /// Gets the node configuration data.
        /// </summary>
        public TcIoTAlySPRuleNodeConfiguration NodeConfig 
        { 
            get { return _NodeConfig; }
            private set
            {
                if (_NodeConfig != value)
                {
                    _NodeConfig = value;
                }
            }
        }

        /// <summary>
        /// Gets the list of modules in the node.
        /// </summary>
        public List<RuleEngineModule> Modules
        {
            get { return _Modules; }
            protected set
            {
                if (_Modules != value)
                {
                    _Modules = value;
                }
            }
        }


        /// <summary>
        /// Gets the node inputs.
        /// </summary>
        public List<NodeInput> Inputs
        {
            get { return _Inputs; }
            protected set
            {
                if (_Inputs != value)
                {
                    _Inputs = value;
                }
            }
        }

        /// <summary>
        /// Gets the node outputs.
        /// </summary>
        public List<NodeOutput> Outputs
        {
            get { return _Outputs; }
            protected set
            {
                if (_Outputs != value)
                {
                    _Outputs = value;
                }
            }
        }

        /// <summary>
        /// Gets the execution enable inputs.
        /// </summary>
        protected List<IModuleInputPointer> EnableExecutionInputs
        {
            get { return _EnableExecutionInputs; }
            set
            {
                if (_EnableExecutionInputs != value)
                {
                    _EnableExecutionInputs = value;
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Adds an input enabling the node execution, linked to the given source.
        /// </summary>
        /// <param name="linkSource">Source to link to.</param>
        public abstract RULE_ENGINE_ERROR AddEnableExecutionInput(IEngineVariable linkSource);

        /// <summary>
        /// Creates module used as enable execution input.
        /// </summary>
        /// <returns>Created module handle or null.</returns>
        protected abstract IModule _CreateEnableExecutionInput();

        /// <summary>
        /// Links the enable execution input of the node module.
        /// </summary>
        protected abstract RULE_ENGINE_ERROR _LinkEnableExecutionModule();

        /// <summary>
        /// Initializes the node. Call must be performed right after <see cref="RuleNodeBase(IRuleEngineEnvironment, IStage, TcIoTAlySPRuleNodeConfiguration)"/> constructor.
        /// Therefore not triggered by constructor call.
        /// </summary>
        public RULE_ENGINE_ERROR Init()
        {
            // Order matters: parameters can only be written to modules that already exist, and
            // inputs and outputs are looked up on those modules. The first error stops the
            // sequence. Modules created so far stay in Modules, so Dispose still removes them.
            RULE_ENGINE_ERROR eError = this.CreateModules();
            if (eError != RULE_ENGINE_ERROR.ERROR_OK) 
                return eError;

            eError = this.SetModuleParameters();
            if (eError != RULE_ENGINE_ERROR.ERROR_OK) 
                return eError;

            eError = this.CreateNodeInputOutputs();
            return eError;
        }

        /// <summary>
        /// Creates modules used by the node. 
        /// </summary>
        /// <returns>error code or ERROR_OK</returns>
        protected abstract RULE_ENGINE_ERROR CreateModules();

        /// <summary>
        /// Sets parameter of modules used by the node. 
        /// </summary>
        /// <returns>error code or ERROR_OK</returns>
        protected abstract RULE_ENGINE_ERROR SetModuleParameters();

        /// <summary>
        /// Creates node inputs.
        /// </summary>
        /// <returns>error code or ERROR_OK</returns>
        protected abstract RULE_ENGINE_ERROR CreateNodeInputOutputs();

        /// <summary>
        /// Gets module by its module type name.
        /// </summary>
        /// <param name="moduleName">Name of the module.</param>
        /// <returns>Found or <c>null</c> module.</returns>
        public IModuleInfo GetModuleInfo(string moduleName)
        {
            if (Env.ModuleManager == null)
            {
                // This check and the one below only raise messages. The lookup still runs and
                // yields null, which raises a second, not-found message.
                RaiseMessage(new RuleEngineMessageArgs("ModuleManager not found.", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_MODULE_MODULEMANAGER_NOT_FOUND));
            }
            else if (Env.ModuleManager != null && ! Env.ModuleManager.ModuleListWorkbenchSupport.Any())
            {
                RaiseMessage(new RuleEngineMessageArgs("No Analytics Workbench modules found.", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_MODULE_WORKBENCHMODULES_NOT_FOUND));
            }

            // The null-conditional chain gives null when the manager or its list is null. Names
            // are compared exactly and case-sensitively, and the first match wins.
            IModuleInfo moduleInfo = Env.ModuleManager?.ModuleListWorkbenchSupport?.FirstOrDefault(
                a => a.Name == moduleName);
            if (moduleInfo == null)
            {
                RaiseMessage(new RuleEngineMessageArgs($"ModuleInfo of module '{moduleName}' not found!", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_MODULE_MODULEINFO_NOT_FOUND));
            }

            return moduleInfo;
        }

        /// <summary>
        /// Creates a module in the stage and adds it to the node.
        /// </summary>
        /// <param name="moduleName">Module name.</param>
        /// <returns>Created module or null.</returns>
        protected IModule AddModule(IModuleInfo moduleInfo, string moduleName = "", bool createEnabledInput = true)
        {
            // No message here; GetModuleInfo has already reported a missing module info.
            if (moduleInfo == null)
                return null;

            IModule module = null;
            try
            {
                // Exceptions from the stage become an error message and a null return, so callers
                // only need to check for null.
                module = Stage.CreateModule(moduleInfo);
            }
            catch (Exception ex)
            {
                RaiseMessage(new RuleEngineMessageArgs($"Failed to create module '{moduleName}'", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_MODULE_NOT_CREATED));
                return null;
            }

            if (module == null)
            {
                RaiseMessage(new RuleEngineMessageArgs($"Could not create module '{moduleName}'", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_MODULE_NOT_CREATED));
                return null;
            }

            RuleEngineModule ruleModule = new RuleEngineModule(module, moduleName);
            // The module is registered before the enable input lookup, so it is still removed on
            // dispose if that lookup fails. A missing enable input does not stop the module from
            // being returned.
            Modules.Add(ruleModule);

            if (createEnabledInput)
            {
                // FindModuleInputByName reports its own not-found message, so a missing input
                // produces two messages.
                IModuleInputPointer input_pointer = FindModuleInputByName(module, "Enable Execution");
                if (input_pointer == null)
                {
                    RaiseMessage(new RuleEngineMessageArgs($"Could not add Input 'Enable Execution' of Module '{module.Name}' to Node", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NODE_INPUT_NOT_ADDED));
                }
                else
                    EnableExecutionInputs.Add(input_pointer);
            }

            return module;
        }

        /// <summary>
        /// Finds module by its symbol name.
        /// </summary>
        protected IModule FindModuleBySymbolName(string symbolName, bool raiseError = true)
        {
            // Matches by suffix "_" plus the converted name. If the symbol converts to "Temp",
            // "N3_Temp" matches but "N3_XTemp" does not. The first match in creation order wins.
            RuleEngineModule ruleEngineModule = Modules.FirstOrDefault(
                a => a.Name.EndsWith("_" + Converter.ConvertSymbolNameToModuleName(symbolName)));

            // With raiseError set to false, callers can probe for a module without an error being
            // reported.
            if (ruleEngineModule == null && raiseError )
            {
                RaiseMessage(new RuleEngineMessageArgs($"Module of Symbol '{symbolName}' not found",
                RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND));
            }

            if (ruleEngineModule?.ModuleInstance == null)
                return null;

            return ruleEngineModule.ModuleInstance;
        }

        /// <summary>
        /// Finds a module by its name.
        /// </summary>
        protected IModule FindModuleByModuleTypeName(string moduleTypeName, bool lastOrDefault = false)
        {
            RuleEngineModule ruleEngineModule = Modules.FirstOrDefault(
                a => a.ModuleInstance?.ModuleInfo.Name == moduleTypeName);

            // Modules keeps creation order, so this returns the most recently added module of that
            // type.
            if (lastOrDefault)
                ruleEngineModule = Modules.LastOrDefault(
                    a => a.ModuleInstance?.ModuleInfo.Name == moduleTypeName);

            if (ruleEngineModule == null || ruleEngineModule.ModuleInstance == null)
            {
                RaiseMessage(new RuleEngineMessageArgs($"Module of Typename '{moduleTypeName}' not found",
                RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_MODULE_NOT_FOUND));
            }

            if (ruleEngineModule?.ModuleInstance == null)
                return null;

            return ruleEngineModule.ModuleInstance;
        }

        /// <summary>
        /// Finds module input by its name.
        /// </summary>
        /// <param name="module">Module.</param>
        /// <param name="inputName">Input name.</param>
        /// <returns>Found input or <c>null</c>.</returns>
        protected IModuleInputPointer FindModuleInputByName(IModule module, string inputName)
        {
            // Only direct sub members are searched, with an exact name match.
            IModuleInputPointer moduleInputPointer = module.SubMember.OfType<IModuleInputPointer>().ToList().FirstOrDefault(
                a => a.Name == inputName);

            if (moduleInputPointer == null)
            {
                RaiseMessage(new RuleEngineMessageArgs($"Input '{inputName}' of module '{module.Name}' not found",
                RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_MODULE_INPUT_NOT_FOUND));
            }

            return moduleInputPointer;
        }

        /// <summary>
        /// Finds module sub inputs.
        /// </summary>
        /// <param name="module">Module.</param>
        /// <returns>Found inputs or <c>null</c>.</returns>
        protected List<IModuleInputPointer> GetDynamicModuleInputs(IModule module)
        {
            // Only the first dynamic input container is used. An empty list is treated as missing,
            // and null is returned instead of an empty list.
            IDynamicModuleInputPointer? module_dyn_inputs = module.SubMember.OfType<IDynamicModuleInputPointer>().FirstOrDefault();
            List<IModuleInputPointer> dyn_inputs = module_dyn_inputs?.SubMember.OfType<IModuleInputPointer>().ToList();

            if (dyn_inputs == null || dyn_inputs.Count == 0)
            {
                RaiseMessage(new RuleEngineMessageArgs($"Dynamic Inputs of module '{module.Name}' not found",
                RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_MODULE_DYNAMIC_INPUTS_NOT_FOUND));

                return null;
            }

            return dyn_inputs;
        }

        /// <summary>
        /// Finds a module parameter by its name.
        /// </summary>
        protected IModuleParameter FindModuleParameterByName(IModule module, string parameterName, bool isDynamic = false)
        {
            IModuleParameter moduleParameter = null;
            // A recursive search reaches parameters nested below dynamic areas; the first match in
            // traversal order wins.
            if (isDynamic)
                moduleParameter = module.SubMemberRecursive.OfType<IModuleParameter>().FirstOrDefault(a => a.Name == parameterName);
            else
                moduleParameter = module.SubMember.OfType<IModuleParameter>().FirstOrDefault(a => a.Name == parameterName);

            if (moduleParameter == null)
            {
                RaiseMessage(new RuleEngineMessageArgs($"Parameter '{parameterName}' of module '{module.Name}' not found",
                RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_MODULE_PARAMETER_NOT_FOUND));
            }

            return moduleParameter;
        }

        /// <summary>
        /// Finds module output by its name.
        /// </summary>
        /// <param name="module">Module.</param>
        /// <param name="outputName">Output name.</param>
        /// <returns>Found output or <c>null</c>.</returns>
        protected IModuleOutput FindModuleOutputByName(IModule module, string outputName)
        {
            // Outputs are searched only in the first IO area.
            IModuleIOArea? io_area = module.SubMember.OfType<IModuleIOArea>().FirstOrDefault();
            IModuleOutput moduleInputPointer = io_area?.SubMember.OfType<IModuleOutput>().FirstOrDefault(
                a => a.Name == outputName);

            if (moduleInputPointer == null)
            {
                RaiseMessage(new RuleEngineMessageArgs($"Output '{outputName}' of module '{module.Name}' not found",
                RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_MODULE_OUTPUT_NOT_FOUND));
            }

            return moduleInputPointer;
        }

        /// <summary>
        /// Finds module sub outputs.
        /// </summary>
        /// <param name="module">Module.</param>
        /// <returns>Found module outputs or <c>null</c>.</returns>
        protected List<IModuleOutput> GetDynamicModuleOutputs(IModule module)
        {
            List<IModuleOutput> dyn_outputs = null;

            IDynamicModuleOutputArea? module_dyn_output = module.SubMember.OfType<IDynamicModuleOutputArea>()?.FirstOrDefault();
            // Null is returned when no dynamic output area exists. An area without outputs returns
            // an empty list. Both cases raise the message below.
            if (module_dyn_output != null)
                dyn_outputs = module_dyn_output?.SubMember.OfType<IModuleOutput>().ToList();

            if (dyn_outputs == null || dyn_outputs.Count == 0)
            {
                RaiseMessage(new RuleEngineMessageArgs($"Dynamic Outputs of module '{module.Name}' not found",
                RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_MODULE_OUTPUT_NOT_FOUND));
            }

            return dyn_outputs;
        }

        /// <summary>
        /// Finds module parameter and tries to write its value.
        /// </summary>
        protected RULE_ENGINE_ERROR FindWriteModuleParameter(IModule module, string parameterName, string data, bool isDynamic = false)
        {
            IModuleParameter parameter = FindModuleParameterByName(module, parameterName, isDynamic);

            // FindModuleParameterByName has already reported this, so no second message is raised.
            if (parameter == null)
                return RULE_ENGINE_ERROR.ERROR_MODULE_PARAMETER_NOT_FOUND;

            return WriteModuleParameter(parameter, data);
        }

        /// <summary>
        /// Write a value to a module parameter.
        /// </summary>
        protected RULE_ENGINE_ERROR WriteModuleParameter(IModuleParameter parameter, string data)
        {
            try
            {
                // The value is passed as text; converting it to the parameter type is left to
                // WriteValue. Any exception maps to ERROR_MODULE_PARAMETER_NOT_BE_SET.
                parameter.WriteValue(data);
            }
            catch (Exception ex)
            {
                RaiseMessage(new RuleEngineMessageArgs($"Value could not be set to parameter '{parameter.Name}' not found",
                    RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_MODULE_PARAMETER_NOT_BE_SET));
                return RULE_ENGINE_ERROR.ERROR_MODULE_PARAMETER_NOT_BE_SET;
            }

            return RULE_ENGINE_ERROR.ERROR_OK;
        }

        /// <summary>
        /// Updates parameter of the rule node.
        /// </summary>
        /// <param name="parametersUpdates">Parameters to be updated.</param>
        public void UpdateParameter(List<ParameterUpdate> parametersUpdates)
        {
            // Node properties must be updated first so that SetModuleParameters writes the new
            // values. Failures during the rewrite surface only as raised messages.
            UpdateNodeProps(parametersUpdates);
            SetModuleParameters();
        }

        /// <summary>
        /// Updates parameter of the rule node.
        /// </summary>
        /// <param name="parameterUpdates">Parameters to be updated.</param>
        protected abstract void UpdateNodeProps(List<ParameterUpdate> parameterUpdates);

        /// <summary>
        /// Returns the key of the first mapping whose list holds the output symbol. For example,
        /// with mappings {5: [12, 13]}, an input of 13 gives 5. Returns int.MinValue when nothing
        /// matches.
        /// </summary>
        public int GetInputSymbolID(int outputSymbolID)
        {
            // Without this Any guard, FirstOrDefault on no match would return the default pair,
            // and a Key of 0 would look like a real input symbol.
            if (NodeConfig.UsedInputOutputMappings.Any(
                    a => a.Value.Any(
                        b => b.SymbolID == outputSymbolID)))
            {
                return NodeConfig.UsedInputOutputMappings.FirstOrDefault(
                    a => a.Value.Any(
                        b => b.SymbolID == outputSymbolID)).Key;
            }

            return int.MinValue;
        }

        /// <summary>
        /// Gets node properties.
        /// </summary>
        public abstract TcIoTAlySPRuleNodePropertiesBase NodeProps { get; }

        #endregion

        #region Events

        /// <summary>
        /// Raises the message event.
        /// </summary>
        /// <param name="msg">Message arguments.</param>
        protected override void RaiseMessage(RuleEngineMessageArgs msg)
        {
            // Every message is tagged with this node before it is forwarded.
            msg.SetNode(this);
            base.RaiseMessage(msg);
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Disposed flag.
        /// </summary>
        protected bool disposed;

        /// <summary>
        /// Disposes the object.
        /// </summary>
        /// <param name="disposing">Disposing flag.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls, including the finalizer after an explicit Dispose, do nothing.
            if (disposed)
                return;

            // Modules are removed only on an explicit Dispose. The finalizer path skips this
            // because it runs without any ordering against the engine's own cleanup.
            if (disposing)
            {
                foreach (IModule module  in Modules.Select(a=> a.ModuleInstance))
                {
                    try
                    {
                        // Each removal has its own try block, so one failure does not stop the
                        // remaining modules from being removed.
                        Env.Engine.Remove(module);
                    }
                    catch (Exception ex)
                    {
                        RaiseMessage(new RuleEngineMessageArgs("Could not remove module on dispose", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_MODULE_NOT_REMOVED));
                    }

                }
            }

            // This is set even after failed removals, so those removals are not attempted again.
            disposed = true;
        }

        /// <summary>
        /// Disposes the object handle.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The finalizer is suppressed because cleanup has already run.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Finalizer.
        /// </summary>
        ~RuleNodeBase()
        {
            // Passing false only sets the flag; no module removal runs from the finalizer thread.
            Dispose(false);
        }

        #endregion
    }
}
