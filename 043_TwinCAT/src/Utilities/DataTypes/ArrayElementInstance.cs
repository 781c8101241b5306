using System;
using TwinCAT.TypeSystem;

namespace TwinCAT.Utilities.DataTypes
{
    /// <summary>
    /// Symbol instance representing one element of an array.
    /// </summary>
    public class ArrayElementInstance : Symbol, IArrayElementInstance<Symbol>
    {
        private Symbol _arrayInstance;                  //reference to parent
        private int [] _indexes;
        private int _valueIndex;

        /// <summary>
        /// Constructor of ArrayElementSymbol.
        /// </summary>
        /// <param name="arrayInstance">The owning ArrayInstance.</param>
        /// <param name="indexes">The indexes of the element, one (1D array) up to three (3D array).</param>
        public ArrayElementInstance(Symbol arrayInstance, int[] indexes)
            : base(arrayInstance.InstanceContainer)
        {
            if (arrayInstance == null)
            {
                throw new ArgumentNullException(nameof(arrayInstance));
            }
            _arrayInstance = arrayInstance;
            // post the element name as symbol instance name, e.g. "MyArray[3,1]"
            instName = Utilities.DataTypes.ArrayType.GetArrayElementName(arrayInstance.InstanceName, indexes);
            instPath = Utilities.DataTypes.ArrayType.GetArrayElementName(arrayInstance.InstancePath, indexes);
            _indexes = indexes;

            // ArrayType reads the parent's data type through _arrayInstance, so this must stay
            // after the assignment of _arrayInstance.
            _valueIndex = this.ArrayType.GetElementNumberFromIndexes(indexes);
            // set base.DataType/isArrayElem
            typeInfo = this.ArrayType.ElementTypeInfo;

            _valueIndex = this.ArrayType.GetElementNumberFromIndexes(indexes);
            isArrayElem = true;
        }

        /// <summary>
        /// Returns the owner (Parent) as ArrayInstance.
        /// </summary>
        public Symbol Array
        {
            get
            {
                return _arrayInstance;
            }
        }

        /// <summary>
        /// Returns the ArrayType.
        /// </summary>
        public ArrayType ArrayType
        {
            get
            {
                // The parent's DataType must be an ArrayType. Otherwise this cast throws
                // InvalidCastException, and so does every member that uses ArrayType, including
                // the constructor.
                return (ArrayType)_arrayInstance.DataType;
            }
        }
        /// <summary>
        /// Gets the indexes of the array element.
        /// </summary>
        /// <returns>A copy of the array indexes defining the element position.</returns>
        public int[] GetIndexes() => (int[])_indexes.Clone();

        /// <summary>
        /// The flat value index of a multi-dimensional array to identify the element.
        /// </summary>
        public int ValueIndex
        {
            get
            {
                return _valueIndex;
            }
        }

        /// <summary>
        /// Returns the array indexes as string.
        /// </summary>
        public string IndexesToString() => Indexes(GetIndexes());

        public static string Indexes(Int32[] idx)
        {
            if (idx == null)
            {
                throw new System.ArgumentNullException(nameof(idx));
            }

            // Only one to three dimensions are accepted. An empty array is rejected rather than
            // giving an empty string.
            if (idx.Length == 0 || idx.Length > 3)
            {
                throw new System.ArgumentOutOfRangeException(nameof(idx));
            }

            var b = new System.Text.StringBuilder();
            foreach (var x in idx)
            {
                // Each index gets its own brackets, so {3, 1} gives "[3][1]".
                b.AppendFormat("[{0}]", x);
            }
            return b.ToString();
        }
    }
}
