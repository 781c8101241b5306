using System;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Represents the rate of data sampling for an Oscilloscope signal.
    /// </summary>
    public struct DataSampling : IEquatable<DataSampling>
    {
        /// <summary>
        /// Samples correspond 1:1 to ADS notification events.
        /// </summary>
        public static DataSampling Normal => new(DataSamplingType.Normalsampling, 1);

        /// <summary>
        /// The Factor of the Sampling Type.
        /// </summary>
        public readonly uint Factor;

        /// <summary>
        /// The type of Sampling.
        /// </summary>
        public readonly DataSamplingType Type;

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="type">The Type of Sampling.</param>
        /// <param name="factor">The Factor of the Sampling Type.</param>
        public DataSampling(DataSamplingType type, uint factor = 1)
        {
            Type = type;
            Factor = factor;
        }

        /// <inheritdoc/>
        public override bool Equals(object? obj)
        {
            // Any other type, including null, compares unequal.
            if (obj is DataSampling)
            {
                var rate = (DataSampling)obj;
                return this.Equals(rate);
            }
            return false;
        }

        /// <inheritdoc/>
        public bool Equals(DataSampling other)
        {
            // Type and factor must both match, so a normal value with factor 2 differs from
            // Normal.
            return this.Factor == other.Factor && this.Type == other.Type;
        }

        /// <inheritdoc/>
        public static bool operator ==(DataSampling rate, object? obj)
        {
            return rate.Equals(obj);
        }

        /// <inheritdoc/>
        public static bool operator !=(DataSampling rate, object? obj)
        {
            return !rate.Equals(obj);
        }

        /// <inheritdoc/>
        public static bool operator ==(DataSampling rate, DataSampling other)
        {
            return rate.Equals(other);
        }

        /// <inheritdoc/>
        public static bool operator !=(DataSampling rate, DataSampling other)
        {
            return !rate.Equals(other);
        }

        /// <inheritdoc/>
        public static bool operator ==(DataSampling rate, DataSampling? other)
        {
            // A null nullable is never equal, and the matching != treats it as unequal.
            return other.HasValue && rate.Equals(other.Value);
        }

        /// <inheritdoc/>
        public static bool operator !=(DataSampling rate, DataSampling? other)
        {
            return !other.HasValue || !rate.Equals(other.Value);
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // Uses the same two fields as Equals; unchecked lets the multiply wrap instead of
            // throwing.
            unchecked
            {
                var result = 13;
                result = result * 7 + this.Factor.GetHashCode();
                result = result * 7 + this.Type.GetHashCode();
                return result;
            }
        }

        /// <summary>
        /// Computes the cycle time for the given base time.
        /// </summary>
        /// <param name="baseTime">One Base Time.</param>
        /// <returns>The requested cycle time.</returns>
        public long ComputeCycleTime(long baseTime)
        {
            // A zero factor yields zero for every type, which also keeps the oversampling division
            // from throwing.
            if (Factor == 0)
            {
                return 0;
            }

            switch (Type)
            {
                case DataSamplingType.Oversampling:
                    // Integer division truncates: base 1000 with factor 3 gives 333.
                    return baseTime / Factor;
                case DataSamplingType.Downsampling:
                    // Base 1000 with factor 4 gives 4000.
                    return baseTime * Factor;
                // Normal sampling ignores the factor and keeps the base time.
                default:
                    return baseTime;
            }
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            // Normal always prints 1:1, whatever its factor holds.
            switch (Type)
            {
                case DataSamplingType.Downsampling:
                    return $"{Factor}:1";
                case DataSamplingType.Oversampling:
                    return $"1:{Factor}";
                default:
                    return "1:1";
            }
        }
    }
}
