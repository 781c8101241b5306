using System;
using System.ComponentModel;

using TwinCAT.Ads.Internal;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.TypeSystem
{
    /// <summary>
    /// Represents an ADS subrange type in TwinCAT
    /// </summary>
    public sealed class SubRangeType : DataType, ISubRangeType
    {
        IDataType baseType;

        /// <summary>
        /// The lower bound
        /// </summary>
        private int _lowerBound;

        /// <summary>
        /// The base type name
        /// </summary>
        private string baseTypeName = string.Empty;

        /// <summary>
        /// The element count.
        /// </summary>
        private int _elements = -1;

        /// <summary>
        /// Initializes a new instance of the <see cref="SubRangeType"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="baseType">Type of the base.</param>
        /// <param name="lowerBound">The lower bound.</param>
        /// <param name="upperBound">The upper bound.</param>
        [EditorBrowsable(EditorBrowsableState.Never)]
        internal SubRangeType(string name, string baseType, int lowerBound, int upperBound)
        {
            category = DataTypeCategory.SubRange;
            baseTypeName = baseType;
            // Stays 0 until BaseType first resolves the base type.
            size = 0;
            this.name = name;
            _lowerBound = lowerBound;
            // Both bounds are inclusive: lower 1 and upper 10 give 10 elements.
            _elements = upperBound - lowerBound + 1;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SubRangeType"/> class.
        /// </summary>
        /// <param name="entry">The entry.</param>
        [EditorBrowsable(EditorBrowsableState.Never)]
        internal SubRangeType(AdsDataTypeEntry entry, string baseType, int lowerBound, int upperBound)
            : base(DataTypeCategory.SubRange, entry)
        {
            baseTypeName = baseType;
            _lowerBound = lowerBound;
            // Same inclusive count as the name-based constructor.
            _elements = upperBound - lowerBound + 1;
        }

        /// <summary>
        /// The .NET type this symbol is represented by
        /// </summary>
        public override Type ManagedType
        {
            get
            {
                if (dotnetType == null)
                {
                    // Reading BaseType here also copies the base type's size and flags as a side
                    // effect.
                    DataType dt = (DataType)BaseType;
                    if (dt != null)
                    {
                        dotnetType = dt.ManagedType;
                    }
                }
                return dotnetType;
            }
        }

        /// <summary>
        /// Base type
        /// </summary>
        public IDataType BaseType
        {
            get
            {
                if (baseType == null)
                {
                    IDataType bt = null;
                    // Resolution is retried on every read until it succeeds. On failure this
                    // returns null and size and flags keep their earlier values.
                    if (resolver.TryResolveType(baseTypeName, out bt))
                    {
                        baseType = bt;
                        var adsType = (DataType)baseType;
                        // Bit-typed bases report their size in bits, others in bytes. Size and
                        // flags are copied only on the first successful resolution.
                        size = adsType.IsBitType ? adsType.BitSize : adsType.Size;
                        flags = adsType.Flags;
                    }
                }
                return baseType;
            }
        }

        /// <summary>
        /// Name of the base type
        /// </summary>
        public string BaseTypeName => baseTypeName;

        /// <summary>
        /// Lower bound
        /// </summary>
        public int LowerBound
        {
            get { return _lowerBound; }
        }

        /// <summary>
        /// Element count
        /// </summary>
        public int ElementCount
        {
            get { return _elements; }
        }
    }
}
