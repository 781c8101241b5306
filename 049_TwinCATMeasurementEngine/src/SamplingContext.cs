using System;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Represents a sampling context.
    /// </summary>
    public readonly struct SamplingContext
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SamplingContext"/> struct.
        /// </summary>
        /// <param name="contextMask">The context mask.</param>
        /// <param name="cycleTime">The cycle time.</param>
        /// <param name="baseMask">The base mask.</param>
        internal SamplingContext(uint contextMask, long cycleTime, uint baseMask)
        {
            Mask = contextMask;
            CycleTime = cycleTime;
            BaseMask = baseMask;
        }


        /// <summary>
        /// Initializes a copy of the specified <see cref="SamplingContext"/> instance.
        /// </summary>
        /// <param name="org">The <see cref="SamplingContext"/> to copy.</param>
        public SamplingContext(SamplingContext org)
        {
            this.Mask = org.Mask;
            this.CycleTime = org.CycleTime;
            this.BaseMask = org.BaseMask;
        }

        /// <summary>
        /// Gets the mask.
        /// </summary>
        public uint Mask { get; }

        /// <summary>
        /// Gets the cycle time.
        /// </summary>
        public long CycleTime { get; }

        /// <summary>
        /// Gets the base mask.
        /// </summary>
        public uint BaseMask { get; }

        #region overrides (Object)     
        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (obj is SamplingContext)
            {
                var other = (SamplingContext)obj;
                return (Mask == other.Mask && CycleTime == other.CycleTime && BaseMask == other.BaseMask);
            }

            return false;
        }

        /// <summary>
        /// Computes the hash code of the current object.
        /// </summary>
        /// <returns>A hash code for the current object.</returns>
        public override int GetHashCode() => (int)(Mask + CycleTime + BaseMask);

        /// <summary>
        /// ToString
        /// </summary>
        public override string ToString() => $"Mask: {Mask}, CycleTime: {CycleTime}";

        #endregion overrides (Object)
    }
}
