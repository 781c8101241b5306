using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represents everything there is to know about a generic type to allow [un]marshalling based on the <see cref="AnyTypeMarshaler"/> methods.
    ///
    /// More than <see cref="System.Type"/>, this object uses <see cref="IDimensionCollection"/> to describe array dimensions, or it holds the (maximum)
    /// length of a string type. This object should suffice to [un]marshal generic types.
    /// </summary>
    [DebuggerDisplay("Type = { Type.Name }, Category = {Category}")]
    public class AnyTypeSpecifier
    {
        /// <summary>
        /// These fields are set only by the constructors; the class exposes them through read-only
        /// properties.
        /// </summary>
        private DataTypeCategory _category;
        private Type _type;
        private int     _strLen;
        private IDimensionCollection _dimensions;
        private AnyTypeSpecifier _element;

        /// <summary>
        /// Ensures validity of constructor arguments and return a proper object.
        /// </summary>
        public static AnyTypeSpecifier Create(Type type, int[] args, Encoding encoding)
        {
            if (encoding == null)
            {
                encoding = StringMarshaler.DefaultEncoding;
            }

            // A null type fails here with NullReferenceException before any argument check.
            if (type.IsArray)
            {
                if (args == null)
                {
                    throw new ArgumentNullException(nameof(args));
                }
                return CreateArray(type, args, encoding);
            }
            if (type == typeof(string))
            {
                if (args == null)
                {
                    throw new ArgumentNullException(nameof(args));
                }
                if (encoding == null)
                {
                    encoding = StringMarshaler.DefaultEncoding;
                }
                // Only the first argument is used as the length. An empty args array throws
                // IndexOutOfRangeException.
                return CreateString(args[0], encoding);
            }

            // A non-array, non-string type with null args becomes a plain Primitive. With non-null
            // args the constructor rejects it.
            return new AnyTypeSpecifier(type, args, encoding);
        }

        /// <summary>
        /// Creates a string type specifier with the given string length.
        /// </summary>
        /// <param name="strLen">native string length semantics.</param>
        private static AnyTypeSpecifier CreateString(int strLen, Encoding encoding)
        {
            return new AnyTypeSpecifier(typeof(string),strLen, encoding);
        }

        /// <summary>
        /// Maps an array type with the given arguments.
        /// </summary>
        /// <param name="arrayType">valid array type</param>
        /// <param name="args">
        /// args array to map.
        /// length = 0   ->  IndexGroup
        /// length >= 1   ->  IndexOffset
        /// length >= 2n  -> DimensionLower/Upper pairs for n dimensions
        /// </param>
        private static AnyTypeSpecifier CreateArray(Type arrayType, int[] args,
            Encoding encoding)
        {
            if (!arrayType.IsArray)
            {
                throw new ArgumentException(nameof(arrayType));
            }
            return new AnyTypeSpecifier(arrayType, args, encoding);
        }



        /// <summary>
        /// Get the ADS data type category for the represented type. 
        /// </summary>
        /// <value></value>
        public DataTypeCategory Category
        {
            get
            {
                return _category;
            }
        }

        /// <summary>
        /// Gets the type. Will be pointing at T[], in case of array
        /// </summary>
        public Type Type
        {
            get
            {
                return _type;
            }
        }

        /// <summary>
        /// Get the actual string type length (if applicable). For T[], if strLen <= 0, then this is the member length otherwise its the actual maximum.
        /// </summary>
        /// <value></value>
        public int StrLen
        {
            get
            {
                return _strLen;
            }
        }

        /// <summary>
        /// Get the encoding (if applicable). Only specified, if Category == <see cref="DataTypeCategory.String"/>  or the element is a string.
        /// </summary>
        public Encoding Encoding
        {
            get
            {
                return _encoding;
            }
        }

        /// <summary>
        /// Gets the top most array dimensions (if applicable)
        /// </summary>
        public IDimensionCollection Dimensions
        {
            get
            {
                return _dimensions;
            }
        }

        /// <summary>
        /// Gets the type specifier of the element of an array. For single (non-array) dimensions, this is <see langword="Null" />.
        /// </summary>
        public AnyTypeSpecifier Element
        {
            get
            {
                return _element;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AnyTypeSpecifier"/> class from a type with no additional type info such as string length or array dimension sizes.
        /// This ctor can be used in conjunction with setting the type category manually to make it concrete.
        /// </summary>
        /// <param name="type">The type.</param>
        public AnyTypeSpecifier(Type type) : this(type, StringMarshaler.DefaultEncoding) { }

        /// <summary>
        /// The initializer runs before every constructor body, so each instance starts with the
        /// default encoding unless a body overwrites it.
        /// </summary>
        private Encoding _encoding = StringMarshaler.DefaultEncoding;

        /// <summary>
        /// Initializes a new instance of the <see cref="AnyTypeSpecifier"/> class from a type with no additional type info such as string length or array dimension sizes.
        /// This ctor can be used in conjunction with setting the type category manually to make it concrete.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="encoding">The string encoding to use. if argument is Null, <see cref="StringMarshaler.DefaultEncoding"/> is used</param>
        public AnyTypeSpecifier(Type type, Encoding encoding)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }
            // -1 means no string length is set.
            _strLen = -1;
            _dimensions = null;
            _element = null;
            if (encoding != null)
            {
                _encoding = encoding;
            }

            if (type.IsArray)
            {
                this._category = DataTypeCategory.Array;
                // Jagged arrays recurse until a non-array type. The element gets the default
                // encoding, not the one passed to this constructor.
                this._element = new AnyTypeSpecifier(type.GetElementType());
            }
            else if (type == typeof(string))
            {
                this._category = DataTypeCategory.String;
            }
            else
            {
                // Anything that is neither an array nor a string is treated as Primitive.
                this._category = DataTypeCategory.Primitive;
            }

            this._type = type;
        }

        /// <summary>
        /// the native args (lengths & indexGroup, offset) associated with this type instance.
        /// </summary>
        public int[] Args
        {
            get
            {
                int[] args = null;
                // The success flag is ignored; whatever the out parameter holds is returned.
                AnyTypeConverter.TryGetArguments(this, out args);
                return args;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AnyTypeSpecifier"/> class from a type and the semantic args (type dependent)
        /// s.a. <see cref="Args"/>
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="strLen"> native string semantics in case of <see cref="string"/> type</param>
        /// <param name="encoding">The string encoding to use. if argument is Null, <see cref="StringMarshaler.DefaultEncoding"/> is used</param>
        public AnyTypeSpecifier(Type type, int strLen, Encoding encoding) : this(type, encoding)
        {
            // Only string is allowed. The check runs after the chained constructor has already
            // categorised the type.
            if (type != typeof(string))
            {
                throw new ArgumentOutOfRangeException(nameof(type));
            }
            _strLen = strLen;
            _encoding = encoding ?? StringMarshaler.DefaultEncoding;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AnyTypeSpecifier"/> class from a given type and full array dimension lengths s.a. <see cref="DimensionCollection"/>.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="args">length = 0  ->  IndexGroup,  length = 1 -> IndexOffset, length >= 2n  -> Dimension Lower Offset/Upper (for n dimensions)
        /// Use this to map a full array for direct ADS access to File_RW, ADSRDWRT_SYMVALBYHANDLE, ADSR_DEVICE_NOTIFICATION_EX, ADSRW_VALUEBYNAME.
        /// See also <seealso cref="ArraySemanticsExtension"/> for more details.</param>
        public AnyTypeSpecifier(Type type, int[] args) : this(type, args, StringMarshaler.DefaultEncoding) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="AnyTypeSpecifier"/> class from a given type and full array dimension lengths s.a. <see cref="DimensionCollection"/>.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="args">length = 0  ->  IndexGroup,  length = 1 -> IndexOffset, length >= 2n  -> Dimension Lower Offset/Upper (for n dimensions)
        /// Use this to map a full array for direct ADS access to File_RW, ADSRDWRT_SYMVALBYHANDLE, ADSR_DEVICE_NOTIFICATION_EX, ADSRW_VALUEBYNAME.
        /// See also <seealso cref="ArraySemanticsExtension"/> for more details.</param>
        /// <param name="encoding">The string encoding to use. if argument is Null, <see cref="StringMarshaler.DefaultEncoding"/> is used</param>
        public AnyTypeSpecifier(Type type, int[] args, Encoding encoding) : this(type, encoding)
        {
            if (args != null)
            {
                IList<IDimensionCollection> jaggedDimLengths = null;
                int strLen;
                // On success the first collection describes this array and the rest describe
                // nested element arrays. strLen applies to a string type or to string elements.
                bool success = AnyTypeConverter.TryParseArguments(type, args, out jaggedDimLengths, out strLen);

                if (!success)
                {
                    throw new ArgumentOutOfRangeException(nameof(args));
                }

               // For a string only the parsed length is kept; dimensions are ignored.
               if(type == typeof(string))
                {
                   _strLen = strLen;
                }
                else
                {
                    // Only string and array types accept args. Any other type with non-null args
                    // is rejected here.
                    if(!type.IsArray)
                    {
                        throw new ArgumentOutOfRangeException(nameof(type));
                    }
                   // assign values
                   this._dimensions = jaggedDimLengths.First();
                   Type elementType = type.GetElementType();
                   var dimensions = jaggedDimLengths.Skip(1).ToList();

                    // Each nesting level takes the head of the dimension list and passes on the
                    // rest. For example, int[][] with two collections: the outer array takes the
                    // first, the int[] element takes the second, and int gets an empty list and
                    // stops there. strLen travels down so string leaves get their length.
                    this._element = new AnyTypeSpecifier(elementType, dimensions, strLen, _encoding);
                }
            }
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="AnyTypeSpecifier"/> class from a given type and the remaining array dimension lengths s.a. <see cref="DimensionCollection"/>.
        /// This is a helper ctor that is primarily used in recursion over arrays in constructor <see cref="AnyTypeSpecifier(Type, int[], Encoding)"/> and should not be used directly.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="jaggedDimLengths">The dimension lengths for this type.</param>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public AnyTypeSpecifier(Type type, IList<IDimensionCollection> jaggedDimLengths, int strLen, Encoding encoding) : this(type, encoding)
        {
            // This is stored even for arrays, so the value reaches string elements at the bottom
            // of the recursion.
            this._strLen = strLen;

            if (type.IsArray)
            {
                // element type is either an array itself or any single type that can be marshaled (we have to return to the outer context for marshaling)
                if (jaggedDimLengths == null)
                {
                    throw new ArgumentNullException(nameof(jaggedDimLengths));
                }

                // assign values
                Type elementType = type.GetElementType();
                // If the array nesting is deeper than the list, First() throws
                // InvalidOperationException on the empty remainder.
                this._dimensions = jaggedDimLengths.First();
                var dimensions = jaggedDimLengths.Skip(1).ToList();

                this._element = new AnyTypeSpecifier(elementType, dimensions, strLen, encoding);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AnyTypeSpecifier"/> class a prototype value.
        /// </summary>
        /// <param name="prototype">The object to derive the type infos from.</param>
        public AnyTypeSpecifier(object prototype) : this(prototype, -1, StringMarshaler.DefaultEncoding) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="AnyTypeSpecifier"/> class a prototype value.
        /// </summary>
        /// <param name="prototype">The object to derive the type infos from.</param>
        /// <param name="strLen">extra value that has meaning for strings only and will be used to override native semantics</param>
        /// <param name="encoding">The string encoding to use. if argument is Null, <see cref="StringMarshaler.DefaultEncoding"/> is used</param>
        public AnyTypeSpecifier(object prototype, int strLen, Encoding encoding)
        {
            if (prototype == null)
            {
                throw new ArgumentNullException(nameof(prototype));
            }
            // The runtime type is used, so a prototype typed as object still yields its concrete
            // type.
            Type type = prototype.GetType();

            this._type = type;
            this._encoding = encoding ?? StringMarshaler.DefaultEncoding;
            if (type.IsArray)
            {
                Array array = (Array)prototype;

                this._category = DataTypeCategory.Array;
                // The array itself has no string length; only its element can carry one.
                this._strLen = -1;
                this._dimensions = new DimensionCollection();

                // One dimension per rank, taken from the actual bounds. For example, new int[2,3]
                // gives (0,2) and (0,3).
                int rank = array.Rank;

                int[] startIndices = new int[rank];
                int[] lengths = new int[rank];


                for (int i = 0; i < rank; i++)
                {
                    // Lower bounds are kept because arrays created through Array.CreateInstance
                    // may start at non-zero indices.
                    startIndices[i] = array.GetLowerBound(i);
                    lengths[i] = array.GetLength(i);
                    this._dimensions.Add(new Dimension(startIndices[i], lengths[i]));
                }

                var arrayElementType = Type.GetElementType();

                // For a non-empty array the element specifier comes from the first non-null
                // element's runtime type, not the declared element type. For example, an object[]
                // holding an int gives an Int32 Primitive element. Without a positive strLen, a
                // string element takes its length from that one element only.
                if (array.Length > 0)
                {
                    ArrayIndexIterator iter = new ArrayIndexIterator(array);
                    object firstElementFromArray = null;
                    foreach(int[] index in iter)
                    {
                        firstElementFromArray = array.GetValue(index);
                        if(firstElementFromArray != null)
                        {
                            break;
                        }
                    }

                    // Every element is null, so there is nothing to derive the element type from.
                    if (firstElementFromArray == null)
                    {
                        throw new ArgumentException("Could not resolve prototype object!", "prototype");
                    }

                    this._element = new AnyTypeSpecifier(firstElementFromArray, strLen, encoding);
                }
                else
                {
                    // An empty array gives no value to inspect, so the element falls back to the
                    // declared element type, with no dimensions or string length.
                    this._element = new AnyTypeSpecifier(arrayElementType, _encoding);
                }
            }
            else if (type == typeof(string))
            {
                string str = (string)prototype;
                this._category = DataTypeCategory.String;
                // do not set _strLen, if strLen is negative
                if (strLen > 0)
                {
                    this._strLen = strLen;
                }
                else
                {
                    // A zero or negative strLen falls back to the prototype's character count. For
                    // example, "abc" with -1 gives 3.
                    this._strLen = str.Length;
                }
                this._dimensions = null;
                this._element = null;
            }
            else
            {
                this._category = DataTypeCategory.Primitive;
                this._strLen = -1;
                this._dimensions = null;
                this._element = null;
            }
        }
    }
}
