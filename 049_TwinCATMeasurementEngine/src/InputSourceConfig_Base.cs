/*
 * Holds the settings shared by every input source configuration: title, cycle time, time capacity
 * and time shift. Title and cycle time are set by the constructor and can only be changed by
 * derived types. The == operator first handles nulls, then calls EqualTarget, which compares cycle
 * time and then hands off to the subclass's _EqualTarget.
 */
using System;

namespace TwinCAT.Measurement.Engine
{
    public abstract class InputSourceConfig_Base
    {
        /// <summary>
        /// Because this constructor is internal, only types in this assembly can derive from the
        /// class.
        /// </summary>
        internal InputSourceConfig_Base(string title, long cycleTime)
        {
            this.Title = title;
            this.CycleTime = cycleTime;
        }

        /// <summary>
        /// Title
        /// </summary>
        public string Title { get; private protected set; }

        /// <summary>
        /// Cycle-Time
        /// </summary>
        public long CycleTime { get; private protected set; }

        /// <summary>
        /// Time Capacity
        /// </summary>
        public uint TimeCapacity { get; set; }

        /// <summary>
        /// Time shift 
        /// </summary>
        public long TimeShift { get; set; }

        #region EQUALS

        public static bool operator ==(InputSourceConfig_Base first, InputSourceConfig_Base second)
        {
            // Two nulls compare equal; exactly one null compares unequal, so EqualTarget never
            // receives null.
            if (((object)first == null) || ((object)second == null))
            {
                return (object)first == null && (object)second == null;
            }

            return first.EqualTarget(second);
        }
        public static bool operator !=(InputSourceConfig_Base first, InputSourceConfig_Base second)
        {
            return !(first == second);
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        protected abstract bool _EqualTarget(InputSourceConfig_Base config);

        /// <summary>
        /// The &amp;&amp; short-circuits, so _EqualTarget runs only when cycle times match; Title,
        /// TimeCapacity and TimeShift are not compared here.
        /// </summary>
        protected virtual bool EqualTarget(InputSourceConfig_Base config)
        {
            return CycleTime == config.CycleTime
                && _EqualTarget(config);
        }

        public override int GetHashCode()
        {
            return 0;
        }
        #endregion
    }
}
