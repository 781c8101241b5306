/*
 * Trigger action that writes module parameter values. It has a configuration with flags and a
 * value collection, a client object that sends them to the runtime, and an input bound to one
 * module parameter. The client object is created with the trigger's object id as its task id.
 * UpdateValues replaces the config's values and pushes a config update. The input turns strings
 * into bytes through its parameter and raises ValueChanged when the stored array reference
 * changes.
 */
using System;


namespace TwinCAT.Measurement.Engine
{
    using Server.Client;
    using TwinCAT.Measurement.Engine.Helper;

    #region Client Object
    internal class MOC_SetModuleParameter : MOC_LinkableTriggerAction<TwinCAT.Measurement.Server.Client.SetModuleParameter>
    {
        public MOC_SetModuleParameter(SetModuleParameterConfig config)
            : base(config)
        {

        }

        /// <summary>
        /// The cast holds because the only constructor takes a SetModuleParameterConfig.
        /// </summary>
        public new SetModuleParameterConfig Config
            => (SetModuleParameterConfig)this.Base_Config;

        private protected override TwinCAT.Measurement.Server.Client.SetModuleParameter BuildCreationPayload(Environment env)
            => new TwinCAT.Measurement.Server.Client.SetModuleParameter()
            {
                Flags = this.Config.Flags,
                Values = this.Config.Values
            };

        private protected override ObjectCreateResponse Instanciate(Environment env, ObjectState initialState)
        {
            // TaskId carries the trigger object id from the config, not a task of its own.
            var createIndication = new CreateSetModuleParameterIndication()
            {
                TaskId = this.Config.TriggerOid,
                SetModuleParameter = this.CreationPayload,
                ObjectState = ObjectStateConverter.ToClientState(initialState)
            };
            return env.RuntimeClient.CreateSetModuleParameter(createIndication);
        }

        internal void UpdateValues(Environment env, PayloadCollection<ModuleParameterValue> values)
        {
            this.Config.Values = values;
            this.UpdateConfig(env);
        }
    }
    #endregion
    #region Configuration
    public class SetModuleParameterConfig : LinkableTriggerActionConfig
    {
        public SetModuleParameterConfig(uint triggerOid, uint flags = 0)
            : base(triggerOid, flags)
        {
            Values = new PayloadCollection<ModuleParameterValue>();
        }

        public PayloadCollection<ModuleParameterValue> Values
        {
            get; set;
        }
    }
    #endregion

    #region Input
    internal class Input_SetModuleParameter : Input_LinkabeTriggerAction, ISetModuleParameterInput
    {
        private byte[] _Value;

        internal Input_SetModuleParameter(ModuleParameter sourceInput)
        {
            this.Source = sourceInput;
            // The implicit base constructor has already added "TriggerAction_.", so Name becomes
            // "SetModuleParameter_.TriggerAction_." followed by the base-built name.
            this.Name = "SetModuleParameter_." + this.Name;
        }

        public event EventHandler ValueChanged;

        internal ModuleParameter Parameter
            => (ModuleParameter)this.Source;

        internal byte[] Value
        {
            get => _Value;
            set
            {
                // This compares references: a new array with the same bytes still raises
                // ValueChanged, while writing the same array instance again does not.
                if (_Value != value)
                {
                    this._Value = value;
                    ValueChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public void SetValue(string value)
        {
            if (this.Parameter.TryStringToByteArray(value, out var byteValue))
            {
                this.Value = byteValue;
                return;
            }
            // When parsing fails, Value keeps its old array and a FormatException is thrown.
            throw new FormatException($"Could not parse string '{value}' to parameter value of '{this.Parameter.Name}'. Input string was not in a correct format.");
        }

        /// <summary>
        /// Adapts a string-valued event to SetValue; a parse failure throws back into whatever
        /// raised the event.
        /// </summary>
        public void ParameterValue_ValueChanged(object sender, string value)
        {
            this.SetValue(value);
        }
    }
    #endregion
}
