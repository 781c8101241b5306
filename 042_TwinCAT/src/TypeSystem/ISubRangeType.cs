namespace TwinCAT.TypeSystem
{

    /// <summary>
    /// Represents an ADS subrange type with lower and upper bounds
    /// </summary>
    public interface ISubRangeType : IDataType
    {

        /// <summary>
        /// Gets the resolved base type.
        /// </summary>
        IDataType BaseType { get; }

        /// <summary>
        /// Gets the declared base type name.
        /// </summary>
        string BaseTypeName { get; }
    }

    /// <summary>
    /// Represents an ADS subrange type with a resolved base type
    /// </summary>
    public interface ISubRangeType<T> : ISubRangeType where T : struct
    {

        /// <summary>
        /// Gets the lower bound value
        /// </summary>
        T LowerBound { get; }

        /// <summary>
        /// Gets the upper bound value
        /// </summary>
        T UpperBound { get; }
    }
}
