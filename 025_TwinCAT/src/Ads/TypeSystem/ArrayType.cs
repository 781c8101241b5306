/*
 * Describes an array type made from an element type and its dimensions. The name comes from the
 * bounds: lower bound 0 with 10 elements and element INT gives "ARRAY [0..9] OF INT". The size is
 * the element byte size times the total element count.
 */
using System;
using System.Linq;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.TypeSystem
{
    /// <summary>
    /// An array type: ARRAY [lower..upper, ...] OF element type.
    /// </summary>
    public class ArrayType : DataType, IArrayType
    {
        private readonly DimensionCollection _dimensions;

        public ArrayType(IDataType elementType, DimensionCollection dimensions)
            : base($"ARRAY [{string.Join(",", dimensions.Select(d => $"{d.LowerBound}..{d.LowerBound + d.ElementCount - 1}"))}] OF {elementType.Name}",
                   DataTypeCategory.Array, elementType.ByteSize * dimensions.ElementCount, null)
        {
            ElementType = elementType ?? throw new ArgumentNullException(nameof(elementType));
            _dimensions = dimensions;
        }

        public IDimensionCollection Dimensions => _dimensions.AsReadOnly();

        public IDataType ElementType { get; }

        public string ElementTypeName => ElementType.Name;

        public bool IsJagged => ElementType is IArrayType;

        /// <summary>
        /// Counts nesting: an array whose elements are arrays of INT has level 2, and a plain array
        /// has level 1.
        /// </summary>
        public int JaggedLevel => ElementType is IArrayType inner ? inner.JaggedLevel + 1 : 1;

        /// <summary>
        /// Element types without a managed type give object[].
        /// </summary>
        public override Type ManagedType => (ElementType as DataType)?.ManagedType?.MakeArrayType() ?? typeof(object[]);
    }
}
