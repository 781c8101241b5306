/*
 * Common bases for trigger actions. The config holds a title built from the trigger object id, the
 * id itself and flags. The client-object base keeps that config. The engine container takes its
 * name from the config title, stores the config and initializes its client object.
 */
using System;

namespace TwinCAT.Measurement.Engine
{
    internal abstract class MOC_TriggerAction_Base<T> : MeasurementObjectContent<T>
        where T : Server.Client.IPayloadContent
    {
        /// <summary>
        /// The client object is created with task 0; the shown subclasses send the config's
        /// TriggerOid as task id in their creation indications.
        /// </summary>
        public MOC_TriggerAction_Base(TriggerActionConfig_Base config)
            : base(0)
        {
            this.Base_Config = config;
        }

        public TriggerActionConfig_Base Base_Config { get; }
    }

    internal abstract class TriggerAction_Base<TMoc>
        : EngineContainer<TMoc>, ITriggerAction_BaseInternal
        where TMoc : MeasurementObjectContent
    {

        public TriggerAction_Base(Environment env, TriggerActionConfig_Base config)
            : base(env, config.Title)
        {
            this.Config = config;
            InitMOC(false);
        }

        public TriggerActionConfig_Base Config
        {
            get; private set;
        }
    }
    #region Configuration
    public class TriggerActionConfig_Base
    {
        public TriggerActionConfig_Base(uint triggerOid, uint flags = 0)
        {
            // Example: trigger object id 7 gives the title "TriggerAction_7".
            Title = $"TriggerAction_{triggerOid}";
            TriggerOid = triggerOid;
            Flags = flags;
        }

        public string Title { get; }

        public uint TriggerOid { get; }

        public uint Flags { get; set; }
    }
    #endregion
}
