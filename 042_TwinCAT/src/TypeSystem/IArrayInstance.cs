namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represents an array instance
    /// </summary>
    public interface IArrayInstance : ISymbol, IAttributedInstance, IInstance, IBitSize, IIndexedAccess {

        /// <summary>
        /// Gets the array elements
        /// </summary>
        ISymbolCollection<ISymbol> Elements { get; }


        /// <summary>
        /// Gets a single element symbol of the array
        /// </summary>
        ISymbol this[int[] indices] { get; }

        /// <summary>
        /// Gets the collection of array dimensions
        /// </summary>
        IDimensionCollection Dimensions { get; }

        /// <summary>
        /// Gets the data type of the array element type
        /// </summary>
        IDataType ElementType { get; }

    }
}
