namespace TwinCAT.TypeSystem
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;

    /// <summary>
    /// Provides some utility functions.
    /// </summary>
    public static class AnyTypeConverter
    {
        /// <summary>
        /// Figures our if the datatype is a jagged array.
        /// </summary>
        /// <param name="type">The type specifier.</param>
        /// <returns>True if jagged array.</returns>
        public static Boolean IsJaggedArray(IDataType type)
        {
            // Only one level is inspected: an array whose element type is itself an array counts
            // as jagged, and the element's rank plays no part.
            var result = false;

            // Only arrays can be jagged
            if (type.Category == DataTypeCategory.Array)
            {
                // Jagged means, that the element is an array again!
                var atype = (IArrayType)type;
                if (atype.ElementType != null)
                {
                    if(atype.ElementType.Category == DataTypeCategory.Array)
                        result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Figures our if the datatype is a jagged array.
        /// </summary>
        /// <param name="spec">The type specifier.</param>
        public static Boolean IsJaggedArray(AnyTypeSpecifier spec)
        {
            return IsJaggedArray(spec.Type);
        }
        /// <summary>
        /// Is this a jagged array type?
        /// </summary>
        /// <param name="type">The given type.</param>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static Boolean IsJaggedArray(System.Type type)
        {
            Int32 d;
            System.Type t = null;

            // The depth and base element type found are discarded; only the yes/no answer is
            // returned.
            return TryJaggedArray(type, out d, out t);
        }

        /// <summary>
        /// Reads the array bounds from a given type.
        /// </summary>
        /// <param name="type">The ADS user defined type.</param>
        /// <param name="args">The read arguments.</param>
        public static Boolean TryGetArguments(IDataType type, [NotNullWhen(true)]out Int32[]? args)
        {
            args = null;

            // Arguments are laid out as the string length first (only when the innermost element
            // is a string), then the element count of every dimension from the outermost level
            // inwards.
            if (type.Category == DataTypeCategory.Array)
            {
                var arrayType = (IArrayType)type;
                var elementType = arrayType.ElementType;

                var isJagged = elementType.Category == DataTypeCategory.Array;

                var dimList = new List<Int32>();
                Int32[] jaggedArgs = new Int32[0];

                // Example: ARRAY[0..1] OF ARRAY[0..2] OF STRING(80) yields { 80, 2, 3 }.
                if (isJagged)
                {
                    var current = type;
                    Int32 jaggedDims = 0;
                    // Walks from the outer array inwards, appending each level's dimension counts,
                    // and stops at the first element type that is not an array.
                    while (current != null && current.Category == DataTypeCategory.Array)
                    {
                        isJagged = true;
                        var jagArrType = (IArrayType)current;

                        dimList.AddRange(jagArrType.Dimensions.Select(d => d.ElementCount));
                        current = jagArrType.ElementType;
                        jaggedDims++;
                    }

                    if (current.Category == DataTypeCategory.String)
                    {
                        TryGetArguments(current, out jaggedArgs);
                    }

                }
                else
                {
                    // Example: ARRAY[0..3, 0..4] OF STRING(10) yields { 10, 4, 5 }.
                    if (elementType.Category == DataTypeCategory.String)
                    {
                        TryGetArguments(elementType, out jaggedArgs);
                    }
                    dimList.AddRange(arrayType.Dimensions.Select(d => d.ElementCount));
                }

                // The string length must come before the dimension counts, because
                // TryParseArguments reads it from args[0].
                args = jaggedArgs.Concat(dimList).ToArray();
            }
            else if (type.Category == DataTypeCategory.String)
            {
                var stringtype = (IStringType)type;
                // A string on its own produces a single argument, its length.
                args = new[] { stringtype.Length };
            }

            // Every other category leaves args null, so the method returns false.
            return args is not null;
        }

        /// <summary>
        /// Reads the array bounds from a given type.
        /// </summary>
        /// <param name="spec">The type specifier.</param>
        /// <param name="args">The read arguments.</param>
        public static Boolean TryGetArguments(AnyTypeSpecifier spec, out Int32[]? args)
        {
            var strLen = -1;
            // Searches the whole Element chain, so a string nested at any array depth supplies the
            // leading length.
            var isStr = TryGetStringLength(spec, out strLen);

            var lower = new Int32[0];
            var elemCounts = new Int32[0];

            args = null;
            if (spec.Category == DataTypeCategory.Array)
            {
                GetArrayBounds(spec, out lower, out elemCounts);
            }

            // Same layout as the IDataType overload: string length, then the dimension counts of
            // all levels from outer to inner.
            if (isStr)
                args = new[] { strLen }.Concat(elemCounts).ToArray();
            else if (elemCounts.Length != 0)
                args = elemCounts;

            return args is not null;
        }

        /// <summary>
        /// Reads the array bounds from a given type.
        /// </summary>
        /// <param name="spec">The type specifier.</param>
        private static void GetArrayBounds(AnyTypeSpecifier spec, out Int32[] lowerBounds, out Int32[] dimElements)
        {
            if (spec == null) throw new ArgumentNullException(nameof(spec));
            if (spec.Category != DataTypeCategory.Array) throw new ArgumentException("The specifier doesn't define an array.", nameof(spec));

            var element = spec.Element;
            if (element == null) throw new ArgumentException("No element type specified!", nameof(spec));

            // Dimensions must be a DimensionCollection at runtime, or this cast throws
            // InvalidCastException.
            var dims = (DimensionCollection)spec.Dimensions;

            IEnumerable<Int32> specLower = dims.LowerBounds;
            IEnumerable<Int32> specElementCounts = dims.GetDimensionLengths();

            var currentSpec = spec.Element;
            // Recursion appends the inner levels after the outer ones, so outer dimensions come
            // first in both output arrays.
            if (currentSpec.Category == DataTypeCategory.Array)
            {
                GetArrayBounds(currentSpec, out Int32[] lowerBoundsCurr, out Int32[] dimElementsCurr);
                specLower = specLower.Concat(lowerBoundsCurr);
                specElementCounts = specElementCounts.Concat(dimElementsCurr);
            }

            lowerBounds = specLower.ToArray();
            dimElements = specElementCounts.ToArray();
        }

        /// <summary>
        /// Recreates the an array type based on dynamic arguments.
        /// </summary>
        /// <param name="type">The .NET type.</param>
        /// <param name="args">The dynamic arguments.</param>
        /// <param name="jaggedDimensions">The jagged dimensions.</param>
        /// <param name="strLen">The string length..</param>
        public static Boolean TryParseArguments(System.Type type, Int32[] args, out IList<IDimensionCollection>? jaggedDimensions, out Int32 strLen)
        {
            var expectedArgsCount = ExpectedArgsCount(type);

            jaggedDimensions = null;
            strLen = -1;

            // A wrong argument count gives false instead of an exception.
            if (expectedArgsCount != args.Length)
            {
                return false;
            }

            // The count has already been checked, so the size check inside cannot throw from here.
            var isString = TryGetStringLength(type, args, out strLen);

            // The base elementType can be a string, this will be encoded in the front of the args array.

            if (type.IsArray)
            {
                // Remove string length.
                var realargs = isString
                    ? args.Skip(1).ToArray()
                    : args;

                // argIdx walks through realargs; each array level consumes as many entries as its
                // rank.
                Int32 argIdx = 0;
                jaggedDimensions = new List<IDimensionCollection>();

                var currentType = type.GetElementType();
                var arrayType = type;
                while (currentType != null)
                {
                    var arrayRank = 0;
                    if (arrayType != null)
                    {
                        arrayRank = arrayType.GetArrayRank();
                    }

                    var jagList = new List<IDimensionCollection>();

                    var dims = new DimensionCollection();
                    jagList.Add(dims);

                    // Example: for string[][,] with args { 80, 4, 2, 3 }, the levels become [4]
                    // and [2, 3].
                    for (var i = argIdx; i < arrayRank + argIdx; i++)
                    {
                        // The lower bound is always 0; only element counts travel in the
                        // arguments.
                        dims.AddDimension(new Dimension(0, realargs[i]));
                    }

                    argIdx += dims.Count;

                    jaggedDimensions.Add(dims);

                    if (currentType.IsArray)
                    {
                        arrayType = currentType;
                        currentType = currentType.GetElementType();
                    }
                    else
                    {
                        currentType = null;
                    }
                }
            }

            // Also true for a string or a scalar with matching args; jaggedDimensions then stays
            // null.
            return true;
        }

        /// <summary>
        /// Follows Element down to the first string category; a non-string base gives -1 and false.
        /// </summary>
        private static Boolean TryGetStringLength(AnyTypeSpecifier spec, out Int32 strLen)
        {
            var current = spec;
            while (current != null)
            {
                if (current.Category == DataTypeCategory.String)
                {
                    strLen = current.StrLen;
                    return true;
                }

                current = current.Element;
            }

            strLen = -1;
            return false;
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException unless args holds exactly the sum of all array ranks
        /// plus one slot for a string base; this count has to stay in step with ExpectedArgsCount.
        /// </summary>
        private static Boolean TryGetStringLength(System.Type type, Int32[] args, out Int32 strLen)
        {
            var result = false;
            var currIdx = 0;
            strLen = -1;

            if (type == typeof(String))
            {
                strLen = args[0];
                result = true;
            }
            else if (type.IsArray)
            {
                var currType = type.GetElementType();

                var currentType = currType;
                var arrRank = type.GetArrayRank();
                currIdx += arrRank;

                while (currentType != null)
                {
                    arrRank = currentType.IsArray
                        ? currentType.GetArrayRank()
                        : 0;

                    // The rank is only added when an element type follows, so the non-array base
                    // contributes nothing. For string[][,] this gives 1 + 2 = 3, plus 1 for the
                    // string, so 4.
                    currentType = currentType.GetElementType();
                    if (currentType != null)
                    {
                        currIdx += arrRank;
                        currType = currentType;
                    }
                }

                // One dimension for the length of the string
                if (currType == typeof(System.String))
                {
                    strLen = args[0];
                    result = true;
                }
            }

            var neededArgsLen = currIdx;

            if (result)
            {
                neededArgsLen += 1;
            }

            if (args.Length != neededArgsLen)
            {
                throw new ArgumentOutOfRangeException($"Mismatching size of args. Length is {args.Length}, expected is {neededArgsLen}!", nameof(args));
            }

            return result;
        }

        /// <summary>
        /// Gives the argument count that TryGetStringLength(Type, Int32[], out Int32) requires. A
        /// string alone needs 1, a scalar needs 0.
        /// </summary>
        private static Int32 ExpectedArgsCount(System.Type type)
        {
            var currIdx = 0;
            var result = false;

            if (type == typeof(String))
            {
                result = true;
            }
            else if (type.IsArray)
            {
                var currType = type.GetElementType();

                var arrRank = type.GetArrayRank();
                var currentType = currType;
                currIdx += arrRank;

                while (currentType != null)
                {
                    arrRank = currentType.IsArray
                        ? currentType.GetArrayRank()
                        : 0;

                    currentType = currentType.GetElementType();
                    if (currentType != null)
                    {
                        currIdx += arrRank;
                        currType = currentType;
                    }
                }

                // One dimension for the length of the string
                if (currType == typeof(System.String))
                {
                    result = true;
                }
            }

            if (result)
            {
                currIdx += 1;
            }

            return currIdx;
        }

        /// <summary>
        /// Determines whether the given type describes a jagged array.
        /// </summary>
        /// <param name="arrayType">The type to test.</param>
        /// <param name="jagDimensions">Returns the jagged dimension depth of the type.</param>
        /// <param name="baseElementType">Returns the base element type of the jagged array.</param>
        /// <returns>Depends on whether the type describes a jagged array or not.</returns>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static Boolean TryJaggedArray(System.Type arrayType, out Int32 jagDimensions, out System.Type? baseElementType)
        {
            if (arrayType == null) throw new ArgumentNullException(nameof(arrayType));

            var ret = false;

            jagDimensions = 0;
            baseElementType = null;

            if (arrayType.IsArray)
            {
                System.Type currentElementType = arrayType.GetElementType();
                if (currentElementType != null)
                {
                    if (currentElementType.IsArray)
                    {
                        Int32 currentJagDims = 0;
                        var currentType = arrayType;

                        // The depth counts array levels including the outermost, whatever their
                        // ranks: int[][,] gives depth 2 with base type Int32.
                        while (currentType != null && currentType.IsArray)
                        {
                            currentJagDims++;
                            currentType = currentType.GetElementType();
                        }

                        jagDimensions = currentJagDims;
                        baseElementType = currentType;
                        ret = true;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Determines whether the given array instance is a jagged array.
        /// Determines the base element type and the amount of all elements within the jagged array.
        /// Applying this method to an array with more than one dimension will always lead to <see langword="false"/>.
        /// </summary>
        /// <param name="arrayValue">The array instance to test for being a jagged array.</param>
        /// <param name="jagLevel">Returns the jagged dimension depth (level) of the array.</param>
        /// <param name="baseElementType">Returns the base element type of the jagged array. May be <see langword="null"/>.</param>
        /// <param name="jaggedElementCount">Returns the number of elements within the jagged array. This number only inspects jagged arrays.</param>
        /// <returns><see langword="true"/>, if the array is a jagged array, else <see langword="false"/>.</returns>
        public static Boolean TryJaggedArray(System.Array arrayValue, out Int32 jagLevel, out System.Type? baseElementType, out Int32 jaggedElementCount)
        {
            if (arrayValue == null) throw new ArgumentNullException(nameof(arrayValue));

            var arrayType = arrayValue.GetType();

            var ret = TryJaggedArray(arrayType, out jagLevel, out baseElementType);
            jaggedElementCount = 0;

            if (ret)
            {
                var rank = arrayValue.Rank;
                var iterator = new ArrayIndexIterator(arrayValue);

                Int32 maxJagElementCount = 1;

                var count = arrayValue.Length;

                if (arrayType.GetElementType().IsArray)
                {
                    foreach (var idx in iterator)
                    {
                        // A null inner array is passed to the recursive call, which throws
                        // ArgumentNullException.
                        var curr = (Array)arrayValue.GetValue(idx);
                        if (TryJaggedArray(curr, out var nestedJagLevel, out var nestedBaseType, out var nestedJaggedElementCount))
                        {
                            // Inner elements that are not jagged themselves leave the factor at 1.
                            // Taking the maximum treats ragged arrays as rectangular, so inner
                            // counts of 2 and 5 under an outer length of 3 give 15.
                            maxJagElementCount = Math.Max(nestedJaggedElementCount, maxJagElementCount);
                        }
                    }
                }

                jaggedElementCount = maxJagElementCount * arrayValue.Length;
            }

            return ret;
        }
    }
}
