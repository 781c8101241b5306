/*
 * Represents a symbol of an array type whose elements are built lazily as sub symbols. There is
 * one sub symbol per element in row-major order, named by its bracketed index list and placed at
 * its byte offset from the array start. Lookup by index turns the indices back into the same
 * row-major position. Jagged lookup walks nested arrays one index set at a time.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.TypeSystem
{
    /// <summary>
    /// An instance of an array type; its elements are its sub symbols ("path[i,j]").
    /// </summary>
    public class ArrayInstance : Symbol, IArrayInstance
    {
        public ArrayInstance(string instanceName, string instancePath, uint indexGroup, uint indexOffset, IArrayType dataType, ISymbol? parent, ISymbolFactoryServices factoryServices)
            : base(instanceName, instancePath, indexGroup, indexOffset, dataType, parent, factoryServices)
        {
        }

        public ArrayInstance(string instanceName, IArrayType dataType, ISymbol parent, int fieldOffset)
            : base(instanceName, dataType, parent, fieldOffset)
        {
        }

        internal ArrayInstance(string instanceName, string instancePath, IArrayType dataType, ISymbol parent, int fieldOffset, ISymbolFactoryServices? factoryServices)
            : base(instanceName, instancePath, dataType, parent, fieldOffset, factoryServices)
        {
        }

        private IArrayType ArrayType => (IArrayType)DataType;

        public ISymbolCollection<ISymbol> Elements => SubSymbols;

        public IDimensionCollection Dimensions => ArrayType.Dimensions;

        public IDataType ElementType => ArrayType.ElementType;

        /// <summary>
        /// Throws ArgumentOutOfRangeException when the number of indices or any single index does
        /// not fit the dimensions.
        /// </summary>
        public ISymbol this[int[] indices] => TryGetElement(indices, out var element) ? element : throw new System.ArgumentOutOfRangeException(nameof(indices));

        protected override SymbolCollection OnCreateSubSymbols()
        {
            var elements = new SymbolCollection(InstanceCollectionMode.Names);
            var lower = Dimensions.LowerBounds;
            var lengths = Dimensions.GetDimensionLengths();
            var count = Dimensions.ElementCount;
            var elementSize = ElementType.ByteSize;
            var index = new int[lengths.Length];
            // Splits the linear position into one index per dimension, with the last dimension
            // varying fastest. Example with lower bounds [1,0] and lengths [2,3], linear 4: first
            // 4%3=1 gives index[1]=1 and rest 1; then 1%2=1 gives index[0]=2. The name is "[2,1]".
            for (int linear = 0; linear < count; linear++)
            {
                var rest = linear;
                for (int d = lengths.Length - 1; d >= 0; d--)
                {
                    index[d] = lower[d] + rest % lengths[d];
                    rest /= lengths[d];
                }
                var name = "[" + string.Join(",", index) + "]";
                // Elements are packed back to back, so the offset is linear times the element byte
                // size; element 4 of 2-byte elements sits 8 bytes in. The bracketed name is
                // appended to the path without a dot.
                elements.Add(CreateSubSymbol(name, InstancePath + name, ElementType, this, linear * elementSize));
            }
            return elements;
        }

        public bool TryGetElement(int[] indices, [NotNullWhen(true)] out ISymbol? symbol)
        {
            symbol = null;
            var lower = Dimensions.LowerBounds;
            var lengths = Dimensions.GetDimensionLengths();
            if (indices.Length != lengths.Length)
            {
                return false;
            }
            // Builds the row-major position Horner-style. Example with indices [2,1], lower bounds
            // [1,0] and lengths [2,3]: 0*2+1=1, then 1*3+1=4. That matches the element named
            // "[2,1]" at creation.
            int linear = 0;
            for (int d = 0; d < lengths.Length; d++)
            {
                var i = indices[d] - lower[d];
                if (i < 0 || i >= lengths[d])
                {
                    return false;
                }
                linear = linear * lengths[d] + i;
            }
            // Relies on SubSymbols holding the elements in the order they were created, so
            // position 4 is the element built for linear 4.
            symbol = SubSymbols[linear];
            return true;
        }

        public bool TryGetElement(IList<int[]> jaggedIndices, [NotNullWhen(true)] out ISymbol? symbol)
        {
            // Starts at this array, and each index set must select an element that is itself an
            // array for the next set. An empty list returns false but leaves this array in symbol.
            symbol = this;
            foreach (var indices in jaggedIndices)
            {
                if (symbol is not IArrayInstance array || !array.TryGetElement(indices, out symbol))
                {
                    symbol = null;
                    return false;
                }
            }
            return jaggedIndices.Any();
        }
    }
}
