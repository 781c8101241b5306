using System;

namespace TwinCAT.Utilities.DataTypes
{
    public interface IArrayElementInstance : TwinCAT.TypeSystem.ISymbol
    {
        /// <summary>
        /// Returns one index per array dimension, so a multi-dimensional element yields several
        /// values.
        /// </summary>
        public int[] GetIndexes();

    }

    /// <summary>
    /// Element of an array symbol, typed by the containing array T.
    /// </summary>
    public interface IArrayElementInstance<T> : IArrayElementInstance
    {
        public T Array { get; }

        public ArrayType ArrayType { get; }

        /// <summary>
        /// Position of this element among the array's values, separate from its per-dimension
        /// indexes.
        /// </summary>
        public int ValueIndex { get; }

        public string IndexesToString();

    }
}
