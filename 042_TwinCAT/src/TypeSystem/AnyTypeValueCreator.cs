namespace TwinCAT.TypeSystem
{
    using System;
    using System.Collections;

    /// <summary>
    /// Creates a default value for instance of an AnyTypeSpecifier instance.
    /// </summary>
    public static class AnyTypeValueCreator
    {
        /// <summary>
        /// Creates a new value based on the given specifier.
        /// A value type will get it's default value. A string will get null. An array will get an instance.
        /// </summary>
        /// <param name="spec">The type specifier.</param>
        public static Object? CreateValue(AnyTypeSpecifier spec)
        {
            // Arrays are built out element by element. Any other category gets the default value
            // of its .NET type.
            if (spec.Category == DataTypeCategory.Array)
            {
                return createArray(spec);
            }
            else
            {
                return GetDefaultValue(spec.Type);
            }
        }

        private static Object? GetDefaultValue(System.Type t)
        {
            // Value types get their zeroed default, for example 0 for Int32. Reference types,
            // strings included, get null whatever StrLen says.
            if (t.IsValueType)
            {
                return Activator.CreateInstance(t);
            }
            else
            {
                // A string should be null.
                return null;
            }
        }

        /// <summary>
        /// Creates an array of the given type and dimensionality.
        /// </summary>
        /// <param name="spec">The array type specifier.</param>
        private static Array createArray(AnyTypeSpecifier spec)
        {
            var elementSpec = spec.Element;

            if (elementSpec == null)
                throw new ArgumentException(nameof(spec));

            var dims = (DimensionCollection)spec.Dimensions;
            return (Array)initArray(elementSpec, dims);
        }

        /// <summary>
        /// Initializes an array or collection in general.
        /// </summary>
        /// <param name="dims">The list of dimensions.</param>
        private static IList initArray(AnyTypeSpecifier elementSpec, DimensionCollection dims)
        {
            var dimLens = dims.GetDimensionLengths();
            
            // The array is zero-based, because only the lengths are passed and the lower bounds
            // are dropped.
            var array = Array.CreateInstance(elementSpec.Type, dimLens);

            foreach (var index in new ArrayIndexIterator(array))
            {
                // Every slot gets its own CreateValue result, so nested arrays are separate
                // instances rather than shared ones.
                var value = CreateValue(elementSpec);
                array.SetValue(value, index);
            }

            return array;
        }
    }
}
