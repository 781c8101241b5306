/*
 * Describes one trigger as a sink configuration. The constructor builds a name from the dependency
 * object and trigger number, then stores task, flags, type and an optional script. The equality
 * members compare configurations setting by setting, so two separately built triggers with
 * matching settings count as equal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    public class TriggerConfig : SinkConfig_Base
    {
        /// <summary>
        /// The generated name goes to the base constructor with the symbols; for example,
        /// dependency object "Cam" with the default number 0 gives "Trigger_Cam_#0".
        /// </summary>
        internal TriggerConfig(string dependencyObject, uint taskId, TriggerFlags triggerFlags, TriggerType triggerType,
            IEnumerable<Symbol> symbols, int triggerNumber = 0, string customScript = null) : base($"Trigger_{dependencyObject}_#{triggerNumber}", symbols)
        {
            this.TaskId = taskId;
            this.TriggerFlags = triggerFlags;
            this.TriggerType = triggerType;
            TriggerNumber = triggerNumber;
            this.DependencyObject = dependencyObject;
            CustomScript = customScript;
        }

        internal uint TaskId { get; set; }
        /// <summary>
        /// The constructor does not set VmOid, so it stays 0 until assigned, yet EqualTarget still
        /// compares it.
        /// </summary>
        internal uint VmOid { get; set; }
        internal TriggerFlags TriggerFlags { get; }
        internal TriggerType TriggerType { get; }
        public int TriggerNumber { get; }
        internal string DependencyObject { get; }
        internal string CustomScript { get; }

        public static bool operator==(TriggerConfig first, TriggerConfig second)
        {
            // When both are non-null, the result comes from EqualTarget; otherwise the two are
            // equal only when both are null.
            if(!(first is null) && !(second is null))
            {
                return first.EqualTarget(second);
            }
            else
            {
                return (first is null) && (second is null) ? true : false;
            }
        }

        public static bool operator != (TriggerConfig first, TriggerConfig second)
        {
            return !(first == second);
        }

        public override bool Equals(object obj)
        {
            return obj is TriggerConfig config && this.EqualTarget(config);
        }

        protected virtual bool EqualTarget(TriggerConfig config)
        {
            return this.Title == config.Title &&
                this.TaskId == config.TaskId &&
                this.TriggerFlags == config.TriggerFlags &&
                this.TriggerType == config.TriggerType &&
                this.VmOid == config.VmOid &&
                this.DependencyObject.Equals(config.DependencyObject);
        }

        /// <summary>
        /// One constant hash keeps equal instances hashing alike, even though TaskId and VmOid can
        /// change after construction.
        /// </summary>
        public override int GetHashCode()
        {
            return 0;
        }
    }
}
