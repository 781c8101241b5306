/*
 * Defines a trigger: a sink whose runtime object runs a condition script on a virtual machine of
 * its own. CreateMOC first creates that VirtualMachine and stores its Id in the config's VmOid,
 * which BuildCreationPayload then sends to the runtime. Each state transition of the trigger is
 * forwarded to the same virtual machine, and Delete removes the machine before the trigger itself.
 * Loggers and module actions created through the trigger are added as its children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TwinCAT.Ads;

namespace TwinCAT.Measurement.Engine
{
    internal class MOC_Trigger : MeasurementObjectContent<TwinCAT.Measurement.Server.Client.Trigger>
    {
        internal MOC_Trigger(TriggerConfig config) : base(config.TaskId)
        {
            Config = config;
            Title = config.Title;
        }
        internal TriggerConfig Config { get;}
        /// <summary>
        /// True when either a custom script is set or at least one symbol is configured.
        /// </summary>
        internal bool IsConfigured => Config.CustomScript != null || ((Config.Symbols != null) && Config.Symbols.Any());

        private protected override TwinCAT.Measurement.Server.Client.Trigger BuildCreationPayload(Environment env)
        {
            var symis = new Server.Client.PayloadCollection<Server.Client.Symbol>();
            if (Config.Symbols != null)
            {
                symis.AddRange(Config.Symbols);
            }
            var ret = new TwinCAT.Measurement.Server.Client.Trigger
            {
                VmOid = Config.VmOid,
                InputSymbols = symis,
                Flags = (uint)Config.TriggerFlags,
                Type = (uint)Config.TriggerType
            };
            // Without a custom script, the symbols are ORed into a default condition. For symbols
            // A and B it reads "$__TriggerCondition__ = ${A} >= 1 || ${B} >= 1;".
            if (symis.Count > 0)
            {
                var items = from x in symis.ToArray() select "${" + x.Name + "} >= 1";
                ret.Script = Config.CustomScript ?? "$__TriggerCondition__ = " + string.Join(" || ", items) + ";";
            }
            else ret.Script = Config.CustomScript ?? "";

            return ret;
        }

        private protected override TwinCAT.Measurement.Server.Client.ObjectCreateResponse Instanciate(Environment env, ObjectState initialState)
        {
            var indication = new Server.Client.CreateTriggerIndication(CreationPayload)
            {
                TaskId = this.Task,
                Name = this.Title,
                ObjectState = ObjectStateConverter.ToClientState(initialState)
            };
            indication.SetDependsOn(new string[] { this.Config.DependencyObject });

            return env.RuntimeClient.CreateTrigger(indication);
        }

        internal void RefreshSymbols(Environment env, List<TwinCAT.Measurement.Server.Client.Symbol> symbols)
        {
            // Replaces the whole symbol list before UpdateConfig, so the next payload is built
            // from the new list only.
            Config.Symbols = symbols;
            UpdateConfig(env);
        }
    }
    internal class Trigger : Sink_Base<MOC_Trigger> , ITrigger
    {
        internal Trigger(Environment env, TriggerConfig config) : base(env, config)
        {
        }
        internal TriggerConfig Config_Trigger => (TriggerConfig)Config;
        private protected IEnumerable<Input_Trigger> SourceLinks_Trigger { get; }

        public ILogger_MQTT CreateMqttLogger(LoggerConfig_MQTT mqttLoggerConfig)
        {
            var mqttLogger = new Logger_MQTT(Env, mqttLoggerConfig);
            Add(mqttLogger);
            return mqttLogger;
        }

        public ILogger_AnalyticsFile CreateLogger(LoggerConfig_AnalyticsFile config)
        {
            var logger = new Logger_AnalyticsFile(Env, config);
            Add(logger);
            return logger;
        }

        public ISetModuleParameter CreateSetModuleParameter(SetModuleParameterConfig config)
        {
            var logger = new SetModuleParameter(Env, config);
            Add(logger);
            return logger;
        }

        public ISetModuleState CreateSetModuleState(SetModuleStateConfig config)
        {
            var logger = new SetModuleState(Env, config);
            Add(logger);
            return logger;
        }
        /// <summary>
        /// Set in CreateMOC; the state-change handling and Delete use it and assume CreateMOC has
        /// already run.
        /// </summary>
        VirtualMachine _VirtualMachine;

        public void GenerateSymbolic(Privalix.TwinCAT.TypeSystem.ITcAdsSymbolInfoGen symGen, int port)
        {
            // Registers three symbols under the trigger's Id, placed at offsets 0, 1 and 2 by
            // TcDataAreaPidCreateWithOffset(2, n, false): two BOOLs and a ULINT.
            var name = Name + ".TriggerResult";
            SymbolInfoHelper.AddNewSymbol_BOOL(symGen,
                name,
                port,
                Id,
                Server.Client.IndexOffsetHelper.TcDataAreaPidCreateWithOffset(2, 0, false), null, "");
            name = Name + ".ConditionResult";
            SymbolInfoHelper.AddNewSymbol_BOOL(symGen,
                name,
                port,
                Id,
                Server.Client.IndexOffsetHelper.TcDataAreaPidCreateWithOffset(2, 1, false), null, "");
            name = Name + ".CycleCount";
            SymbolInfoHelper.AddNewSymbol_ULINT(symGen,
                name,
                port,
                Id,
                Server.Client.IndexOffsetHelper.TcDataAreaPidCreateWithOffset(2, 2, false), null, "");
        }

        private protected override ISinkMember CreateInput(IDataPointerSource_Internal source, string customSymbolName)
        {
            // Every input linked to this sink is wrapped as an Input_Trigger.
            return new Input_Trigger(source, customSymbolName);
        }

        private protected override void RefreshSymbols(Environment env)
        {
            MOC.RefreshSymbols(env, Config.Symbols);
        }

        private protected override MOC_Trigger CreateMOC()
        {
            // The virtual machine reuses the trigger's DependencyObject and TriggerNumber.
            var vmConfig = new VirtualMachineConfig(Config_Trigger.DependencyObject, 0, 0, 0, Config_Trigger.TriggerNumber);
            _VirtualMachine = new VirtualMachine(Env, vmConfig);

            // Must come before the content is created, because BuildCreationPayload copies VmOid
            // into the trigger payload.
            Config_Trigger.VmOid = _VirtualMachine.Id;
            return new MOC_Trigger(Config_Trigger);
        }
        protected override void OnBeforeStateChange(StateTransition stateTrans)
        {
            // The base runs first, and then the matching transition is applied to the virtual
            // machine; each branch returns, so only one transition is handled.
            base.OnBeforeStateChange(stateTrans);
            if (stateTrans.IsSetOp())
            {
                _VirtualMachine.SetOp();
                return;
            }

            if (stateTrans.IsSetSafeOp())
            {
                _VirtualMachine.SetSafeOp();
                //append all symbols of the input list
                SetSymbols();
                return;
            }

            if (stateTrans.IsResetSafeOp())
            {
                _VirtualMachine.ResetSafeOp();
                return;
            }

            if (stateTrans.IsResetPreOp())
            {
                _VirtualMachine.ResetPreOp();
            }
        }

        internal override void Delete()
        {
            // The virtual machine created in CreateMOC is removed first, and then the trigger is
            // removed by the base.
            _VirtualMachine.Delete();

            base.Delete();
        }


    }
}
