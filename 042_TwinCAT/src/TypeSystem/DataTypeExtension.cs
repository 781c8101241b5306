using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Ads;

namespace TwinCAT.TypeSystem
{
    public static class DataTypeExtension
    {
        /// <summary>
        /// Resolves the specified type to its root type
        /// </summary>
        /// <param name="dataType">Type to be resolved</param>
        /// <returns>Return the root type</returns>
        public static IDataType? Resolve(this IDataType dataType)
        {
            // AliasReference is the strategy behind every resolving check in this class.
            return dataType.Resolve(DataTypeResolveStrategy.AliasReference);
        }

        /// <summary>
        /// Determines whether the specified type instance is of a primitive type
        /// </summary>
        /// <param name="dataType">The instance to be resolved</param>
        /// <param name="strategy">The resolve strategy</param>
        /// <returns>Returns the type, which represents the type of the IDataType</returns>
        public static IDataType? Resolve(this IDataType dataType, DataTypeResolveStrategy strategy)
        {
            IDataType? result = dataType;
            // A type that cannot resolve is returned as it is. A resolvable type may yield null.
            if (dataType is IResolvableType res)
            {
                result = res.ResolveType(strategy);
            }

            return result;
        }

        /// <summary>
        /// Determines whether the specified type is primitve
        /// </summary>
        /// <param name="type">The <see cref="IDataType"/> instance</param>
        /// <returns>true or false</returns>
        public static bool IsPrimitive(this IDataType type)
        {
            // Resolves first, so an alias of a primitive type counts as primitive.
            return type.IsPrimitive(true);
        }

        /// <summary>
        /// Determines whether the specified type instance is of a primitive type
        /// </summary>
        /// <param name="type">The type to be resolved</param>
        /// <param name="resolve">if true, causes die type to be resolved based on its carrier type</param>
        /// <returns>true or false</returns>
        public static bool IsPrimitive(this IDataType type, bool resolve)
        {
            var t = type;
            if (resolve)
                t = type.Resolve();

            return t.Category.IsPrimitive();
        }

        /// <summary>
        /// Determines whether the specified category is primitive. 
        /// </summary>
        /// <param name="cat">The category</param>
        /// <returns>true or false</returns>
        public static bool IsPrimitive(this DataTypeCategory cat)
        {
            switch (cat)
            {
                // Pointers and interfaces count as primitive here. A pointer also counts as a
                // container in IsContainer.
                case DataTypeCategory.Primitive:
                case DataTypeCategory.Enum:
                case DataTypeCategory.SubRange:
                case DataTypeCategory.String:
                case DataTypeCategory.Pointer:
                case DataTypeCategory.Interface:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Determines whether the type category represents a primitive type.
        /// </summary>
        /// <param name="typeId">The type.</param>
        /// <returns><c>true</c> if the primitive.</returns>
        public static bool IsPrimitive(this AdsDataTypeId typeId)
        {
            // A deny-list: every id not named here counts as primitive, including ids added later.
            // Strings are non-primitive by id but primitive by category.
            switch (typeId)
            {
                case AdsDataTypeId.ADST_VOID:
                case AdsDataTypeId.ADST_MAXTYPES:
                case AdsDataTypeId.ADST_STRING:
                case AdsDataTypeId.ADST_WSTRING:
                case AdsDataTypeId.ADST_BIGTYPE:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Determines whether the specified type represents an array of primitives
        /// </summary>
        /// <param name="type">The type to be tested</param>
        /// /// <param name="resolve">if <c>true</c>, resolution is done</param>
        /// <returns>true or false</returns>
        public static bool IsArrayOfPrimitives(this IDataType type, bool resolve)
        {
            var result = false;
            var t = type;
            if (resolve)
                t = type.Resolve();
            // With resolve false, an alias of an array type is not recognised as an array.
            if (t.Category == DataTypeCategory.Array)
            {
                var arr = (IArrayType)t;
                var elType = arr.ElementType;
                if (elType != null)
                {
                    var resType = elType;
                    if (resolve)
                        resType = elType.Resolve();
                    // With resolve true the element is already resolved, hence IsPrimitive(false).
                    // The recursion accepts nested arrays, so an array of arrays of a primitive
                    // type gives true.
                    result = resType.IsPrimitive(false) || resType.IsArrayOfPrimitives(resolve);
                }
            }

            return result;
        }

        /// <summary>
        /// Determines whether the specified type represents an array of primitives
        /// </summary>
        /// <param name="type">The type to be tested</param>
        /// <returns>true or false</returns>
        public static bool IsArrayOfPrimitives(this IDataType type)
        {
            // Unlike the parameterless IsPrimitive and ResolvableAsPrimitive, this overload does
            // not resolve.
            return type.IsArrayOfPrimitives(false);
        }

        /// <summary>
        /// Determines whether the type is either directly primitive or an an array of primitives
        /// </summary>
        /// <param name="type">The type</param>
        /// <param name="resolve">If <c>true</c> resolution is enforced</param>
        /// <returns><c>true</c> if the type is or an array of primitives </returns>
        public static bool ResolvableAsPrimitive(this IDataType type, bool resolve)
        {
            return type.IsPrimitive(resolve) || type.IsArrayOfPrimitives(resolve);
        }

        /// <summary>
        /// Determines whether the type is either directly primitive or an an array of primitives
        /// </summary>
        /// <param name="type">The type</param>
        /// <returns><c>true</c> if the type is or an array of primitives </returns>
        public static bool ResolvableAsPrimitive(this IDataType type)
        {
            // Same result as ResolvableAsPrimitive(true).
            return type.IsPrimitive(true) || type.IsArrayOfPrimitives(true);
        }

        /// <summary>
        /// Determines whether the type is a container
        /// </summary>
        /// <param name="type">The instance to be queried</param>
        /// <returns>true or false</returns>
        public static bool IsContainer(this IDataType type)
        {
            return type.IsContainer(true);
        }

        /// <summary>
        /// Determines whether the type is a container
        /// </summary>
        /// <param name="type">To instance to test</param>
        /// <param name="resolve">if <c>true</c>, the type is explicitly resolved</param>
        /// <returns>true or false</returns>
        public static bool IsContainer(this IDataType type, bool resolve)
        {
            var t = type;
            if (resolve)
                t = type.Resolve();

            // With resolve false, an alias of a struct or array type is not a container.
            return t.Category.IsContainer();
        }

        public static bool IsContainer(this DataTypeCategory cat)
        {
            switch (cat)
            {
                // Pointer appears both here and in IsPrimitive, so a pointer is both. Strings and
                // enums are not containers.
                case DataTypeCategory.Array:
                case DataTypeCategory.Struct:
                case DataTypeCategory.FunctionBlock:
                case DataTypeCategory.Program:
                case DataTypeCategory.Function:
                case DataTypeCategory.Pointer:
                case DataTypeCategory.Union:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Determines whether the type is a pointer.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns> <c>true</c> if the type is a pointer; otherwise, <c>false</c>.</returns>
        public static bool IsPointer(this IDataType type)
        {
            // No resolution happens here, so an alias of a pointer type gives false.
            return type.Category.IsPointer();
        }

        /// <summary>
        /// Determines whether the type is a pointer.
        /// </summary>
        /// <param name="cat">The category.</param>
        /// <returns> <c>true</c> if the type is a pointer; otherwise, <c>false</c>.</returns>
        public static bool IsPointer(this DataTypeCategory cat)
        {
            return cat == DataTypeCategory.Pointer;
        }

        /// <summary>
        /// Determines whether the type is a reference.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns> <c>true</c> if the type is a reference; otherwise, <c>false</c>.</returns>
        public static bool IsReference(this IDataType type)
        {
            // No resolution happens here, so an alias of a reference type gives false.
            return type.Category.IsReference();
        }

        /// <summary>
        /// Determines whether the type is a reference.
        /// </summary>
        /// <param name="cat">The category.</param>
        /// <returns> <c>true</c> if the type is a reference; otherwise, <c>false</c>.</returns>
        public static bool IsReference(this DataTypeCategory cat)
        {
            return cat == DataTypeCategory.Reference;
        }

        /// <summary>
        /// Determines whether the instance has external data references 
        /// </summary>
        /// <param name="instance">The symbol.</param>
        /// <returns><c>true</c> if the instance has references that are accessed from datatype custodians (FBs); otherwise, <c>false</c>.</returns>
        public static bool HasExternalDataReferences(this IInstance instance)
        {
            // The structure is used for static variables
            // Any type userd at any time can be used in a differet
            // context
            if (instance.IsStatic)
                return true;

            if (instance.IsProperty)
                return true;

            // Static and property instances count as external whatever their type. Otherwise the
            // data type decides, and a missing type gives false.
            var instType = instance.DataType;
            // is this a reference type?
            return instType != null && instType.HasExternalDataReferences();
        }

        /// <summary>
        /// Determines whether the instance represents an external data reference
        /// </summary>
        /// <param name="instance">The symbol.</param>
        /// <returns><c>true</c> if the instance has references that are accessed from datatype custodians (FBs); otherwise, <c>false</c>.</returns>
        public static bool IsExternalDataReference(this IInstance instance)
        {
            // The structure is used for static variables
            // Any type userd at any time can be used in a differet
            // context
            if (instance.IsStatic)
                return true;

            if (instance.IsProperty)
                return true;

            // A reference instance counts directly. After that only the instance's own type is
            // checked, without scanning its members.
            if (instance.IsReference)
                return true;

            var instType = instance.DataType;
            IDataType? type = instType;

            // Only this one resolution step is applied. The resolved category must then be
            // Reference.
            if (instType is IResolvableType res)
                type = res.ResolveType(DataTypeResolveStrategy.AliasReference);

            return type != null && type.Category == DataTypeCategory.Reference;
        }

        /// <summary>
        /// Determines whether the IDataType polcy has external data references.
        /// </summary>
        /// <param name="type">The type to be tested</param>
        /// <returns><c>true</c> if the structure has references that are accessed from datatype custodians (FBs); otherwise, <c>false</c>.</returns>
        public static bool HasExternalDataReferences(this IDataType type)
        {
            // Holds the types already scanned without a hit. A fresh table is used for every call.
            var hash = new Dictionary<IDataType, IDataType>();

            return HasReferencesExternalData(type, hash);
        }

        /// <summary>
        /// Determines whether the structure has external data references.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="hash">
        /// A <see cref="IDictionary{IDataType, IDataType}"/> to avoid circular references.
        /// </param>
        /// <returns><c>true</c> if the structure has references that are accessed from datatype custodians (FBs); otherwise, <c>false</c>.</returns>
        private static bool HasReferencesExternalData(this IDataType type, IDictionary<IDataType, IDataType> hash)
        {
            // Tested before resolving, so a reference type is reported without looking through it.
            if (type.IsReference())
                return true;

            var resType = type as IResolvableType;

            IDataType? dataType = type;
            if (resType != null)
                dataType = resType.ResolveType(DataTypeResolveStrategy.AliasReference);

            // A type that resolves to nothing has no references.
            if (dataType == null)
                return false;

            if (dataType.IsContainer())
            {
                if (dataType is IStructType str)
                {
                    var members = str.AllMembers;

                    for (int i = 0; i < members.Count; i++)
                    {
                        // Any static member makes the whole type external, whatever the member's
                        // type.
                        if (((IList<IMember>)members)[i].IsStatic)
                            return true;

                        // Indexing relies on AllMembers also implementing IList<IMember>; the cast
                        // throws otherwise.
                        var memberType = ((IList<IMember>)members)[i].DataType;
                        if (memberType != null && !hash.ContainsKey(memberType))
                        {
                            // A type is recorded only after its scan finds nothing, and a hit
                            // returns at once, so a member type shared by several members is
                            // scanned once per call.
                            if (memberType.HasReferencesExternalData(hash))
                                return true;
                            else
                                hash.Add(memberType, memberType);
                        }
                    }

                }
                else if (dataType is IArrayType arr)
                {
                    // For arrays only the element type decides, and its result is returned
                    // directly.
                    return arr.ElementType.HasReferencesExternalData(hash);
                }
            }

            // Containers other than structs and arrays, such as pointers, fall through to false.
            return false;
        }
    }
}
