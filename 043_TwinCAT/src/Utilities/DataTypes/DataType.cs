/*
 * Base for the types in the type system. It holds the name, namespace, category, bit size,
 * decoration and a numeric id, and it derives category predicates and size figures from them.
 * Custom types take ids from a static counter that starts at 1000, while built-in types pass their
 * own id; a copy keeps an id outside the custom range but draws a new one for a custom type. Every
 * constructor except the site-only one registers the instance with its INamespace site when a site
 * is given; for that one, ReadDataTypeAttributes does the registering while a subclass
 * deserializes. Equality and hashing go through DataTypeComparer.Default, which compares by id or
 * else by full name, category and bit size.
 */
namespace TwinCAT.Utilities.DataTypes
{
    using System;
    using System.Xml;
    using System.Globalization;

    using TwinCAT.TypeSystem;
    using TwinCAT.Core;

    /// <summary>
    /// Base class for all DataTypes
    /// </summary>
    public class DataType : IDataType
    {
        #region Constructors

        // constructors to be used to create new (static) custom data types

        public DataType(
            DataTypeCategory kind,
            string name,
            string nspace,
            int bitSize,
            INamespace dataTypeSite
            )
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");
            if (nspace == null)
                throw new ArgumentNullException("nspace");

            typeCategory = kind;
            this.typeName = name;
            this.nameSpaceStr = nspace;
            this.typeBitSize = bitSize;
            site = dataTypeSite;

            // The counter is static, so ids are unique across all sites in the process. The check
            // follows the increment, so it fails once the counter reaches the upper bound of the
            // custom range.
            this.hashCode = DataType._nextFreeHashId++;

            if (DataType._nextFreeHashId >= customTypesUpper)
                throw new FatalErrorException("Number of type IDs exceeded");

            if (dataTypeSite != null)
                dataTypeSite.AddDataType(this);
        }

        /// <summary>
        /// The IDataType must in fact be a DataType; any other implementation fails the cast with
        /// InvalidCastException.
        /// </summary>
        public DataType(IDataType other, INamespace dataTypeSite)
        : this((DataType)other, dataTypeSite)
        {

        }

        /// <summary>
        /// Copies a type into another site. Category, name, decoration, bit size and the built-in
        /// flag are copied; the comment is not.
        /// </summary>
        public DataType(
            DataType other,
            INamespace dataTypeSite
            )
        {
            if (other == null)
                throw new ArgumentNullException("other");

            if (dataTypeSite == null)
                throw new ArgumentNullException("dataTypeSite");

            this.typeCategory = other.Category;
            this.typeName = other.typeName;
            this.decorationValue = other.decorationValue;
            this.typeBitSize = other.typeBitSize;
            this.site = dataTypeSite;
            this.buildIn = other.buildIn;
            // An id in the custom range is replaced by a fresh one, so the copy is a distinct
            // custom type. An id outside that range, such as a built-in one, is kept, so
            // DataTypeNameComparer treats the original and the copy as equal by id alone.
            if (other.hashCode >= customTypesLower && other.hashCode < customTypesUpper)
            {
                this.hashCode = DataType._nextFreeHashId++;
            }
            else
            {
                this.hashCode = other.hashCode;
            }
            if (DataType._nextFreeHashId >= customTypesUpper)
                throw new FatalErrorException("Number of type IDs exceeded");
            this.nameSpaceStr = dataTypeSite.RootNamespaceName; // copy constructor does not copy namespace

            if (dataTypeSite != null)
                dataTypeSite.AddDataType(this);
        }

        /// <summary>
        /// Creates a named type with the next free id. The name may be empty but not null, the
        /// namespace may be null, and the category keeps its default value.
        /// </summary>
        protected DataType(string name, string nameSpace, INamespace dataTypeSite)
        {

            if (name == null) throw new ArgumentNullException("name");

            this.typeName = name;
            this.nameSpaceStr = nameSpace;
            this.site = dataTypeSite;

            this.hashCode = DataType._nextFreeHashId++;

            if (DataType._nextFreeHashId >= customTypesUpper)
                throw new FatalErrorException("Number of type IDs exceeded");
            if (dataTypeSite != null)
                dataTypeSite.AddDataType(this);
        }

        // constructor for buildin data types
        protected DataType(int id, string name, string nameSpace, INamespace dataTypeSite)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            if (id > customTypesLower && id < customTypesUpper)
                throw new ArgumentException("ID is not in the Custom type range");

            this.typeName = name;
            this.nameSpaceStr = nameSpace;
            this.decorationValue = id;
            this.site = dataTypeSite;
            this.hashCode = id;
            this.buildIn = true;            // Attention: The check for build-in types is a little bit tricky
            // at the moment, it's decided by the hash id.
            // All build-in types must setup the correct hash-id
            // during construction

            if (dataTypeSite != null)
                dataTypeSite.AddDataType(this);
        }

        /// <summary>
        /// Used by deserializing subclasses. It sets an id and the root namespace but does not
        /// register the type, because ReadDataTypeAttributes registers it once the name and
        /// namespace are read.
        /// </summary>
        protected DataType(INamespace dataTypeSite)
        {
            if (dataTypeSite == null)
                throw new ArgumentNullException("dataTypeSite");

            this.site = dataTypeSite;
            this.hashCode = DataType._nextFreeHashId++;

            if (DataType._nextFreeHashId >= customTypesUpper)
                throw new FatalErrorException("Number of type IDs exceeded");
            this.nameSpaceStr = dataTypeSite.RootNamespaceName;
        }
        #endregion

        /// <summary>
        /// Writes nothing here; subclasses such as ArrayType override it.
        /// </summary>
        public virtual void SerializeType(XmlWriter writer)
        {

        }


        public INamespace NamespaceSite
        {
            get { return this.site; }
        }

        public bool IsBuildIn
        {
            get { return this.buildIn; }
        }

        public void SetBuildIn(bool isBuildInType)
        {
            buildIn = isBuildInType;
        }

        /// <summary>
        /// The id portion of the hash code for this DataType
        /// </summary>
        public int Id
        {
            get { return this.hashCode; }
        }

        /// <summary>
        /// Returns the category
        /// </summary>
        public DataTypeCategory Category
        {
            get { return this.typeCategory; }
            set { this.typeCategory = value; }
        }

        /// <summary>
        /// Returns/Sets a comment
        /// </summary>
        public string Comment
        {
            get
            {
                dataTypePreCheck();
                return this.commentStr;
            }
            set
            {
                this.commentStr = value;
            }
        }

        /// <summary>
        /// Returns the local type name
        /// </summary>
        public string Name
        {
            get { return this.typeName; }
        }

        public string FullName
        {
            get
            {
                return CreateFullName(this.Namespace, this.Name);
            }
        }

        /// <summary>
        /// Joins with a dot only when the namespace is non-empty: 'Root' and 'INT' give 'Root.INT',
        /// while an empty namespace gives 'INT'.
        /// </summary>
        public static string CreateFullName(string nSpace, string name)
        {
            string fullName = string.Empty;

            if (!string.IsNullOrEmpty(nSpace))
                fullName = nSpace + "." + name;
            else
                fullName = name;

            return fullName;
        }

        /// <summary>
        /// Gets the bitsize for types that have no
        /// children
        /// </summary>
        public int BitSize
        {
            // Can be -1 for an unknown size, as ArrayType passes to the base before calcSize runs.
            get { return this.typeBitSize; }
        }

        /// <summary>
        /// Setzt die Bitsize eines Datentyps
        /// </summary>
        /// <param name="bitSize"></param>
        public void SetBitSize(int bitSize)
        {
            this.typeBitSize = bitSize;
        }


        /// <summary>
        /// Returns whether the type has an odd bit size
        /// </summary>
        public bool IsBitType
        {
            // Uses the remainder modulo 8, so 12 bits give true. In C#, -1 % 8 is -1, so an
            // unknown size of -1 reports false.
            get { return (this.typeBitSize % 8) > 0; }
        }


        /// <summary>
        /// Returns the byte size. A Data item can only be exrtracted in byte multiples
        /// </summary>
        public int ByteSize
        {
            get
            {
                // Rounds up to whole bytes: 12 bits give 1 byte plus 1 for the remainder of 4, so
                // 2; 16 bits give 2; -1 gives 0.
                int size = this.typeBitSize / 8;
                if ((this.typeBitSize % 8) > 0)
                    size++;
                return size;
            }
        }

        /// <summary>
        /// Returns whether the type is byte aligned
        /// </summary>
        public bool IsByteAligned
        {
            get { return (typeBitSize % 8) == 0; }
        }

        int IBitSize.BitSize { get { return typeBitSize; } }

        /// <summary>
        /// Mixes units: a type with an odd bit size reports bits, and any other reports bytes, so
        /// 12 bits give 12 and 16 bits give 2.
        /// </summary>
        int IBitSize.Size
        {
            get
            {
                if (IsBitType)
                    return BitSize;
                else
                    return ByteSize;
            }
        }
        /// <summary>
        /// Determines which alignment is used
        /// </summary>
        public AlignmentType Alignment
        {
            get
            {
                // Needs a site; with a null site this throws NullReferenceException.
                return this.NamespaceSite.Alignment;
            }
        }


        /// <summary>
        /// returns the namespace of the type
        /// </summary>
        public string Namespace
        {
            get { return this.nameSpaceStr; }
        }
        /// <summary>
        /// Sets the namespace of the type
        /// </summary>
        /// <param name="newNamespace"></param>
        public virtual void SetNamespace(string newNamespace)
        {
            // Compares without regard to case, so a change only in letter case is ignored and
            // raises no notifications.
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;

            if (comparer.Compare(newNamespace, nameSpaceStr) != 0)
            {
                string oldName = nameSpaceStr;

                // The site is notified before and after the change and gets both the old and the
                // new namespace.
                if (site != null)
                    site.OnNamespaceChanging(this, oldName, newNamespace);

                SetNamespaceInternal(newNamespace);

                if (site != null)
                    site.OnNamespaceChanged(this, oldName, newNamespace);
            }
        }
        /// <summary>
        /// Sets the namespace directly, with no comparison and no site notifications.
        /// </summary>
        public virtual void SetNamespaceInternal(string newNamespace)
        {
            nameSpaceStr = newNamespace;
        }
        public virtual bool IsUserType
        {
            get { return true; }
        }

        public static bool IsPouType(DataTypeCategory category)
        {
            return DataTypeConverter.IsPouType(category);
        }
        #region Methods
        public override string ToString()
        {
            // Formats with the current culture, unlike the XML writer, which uses the invariant
            // culture.
            return string.Format(
                CultureInfo.CurrentCulture,
                "{0}.{1} (Type: {2} BitSize:{3})",
                nameSpaceStr,
                this.typeName,
                this.typeCategory.ToString(),
                this.typeBitSize);
        }
        #endregion


        /// <summary>
        /// Is the type complex (ie. array, struct or POU)
        /// </summary>
        public bool IsComplex
        {
            get
            {
                return IsComplexType(this.Category);
            }
        }

        /// <summary>
        /// Is the type a struct
        /// </summary>
        public bool IsStruct
        {
            get { return IsStructType(this.Category); }
        }

        /// <summary>
        /// Is the item an array
        /// </summary>
        public bool IsArray
        {
            get
            {
                return this.Category == DataTypeCategory.Array;
            }
        }

        public static bool IsPointerType(DataTypeCategory category)
        {

            if (category == DataTypeCategory.Pointer)
                return true;
            return false;
        }

        /// <summary>
        /// Covers the same categories as IsContainerType: struct, the three POU categories and
        /// array.
        /// </summary>
        public static bool IsComplexType(DataTypeCategory category)
        {

            if (category == DataTypeCategory.Struct ||
                category == DataTypeCategory.Function ||
                category == DataTypeCategory.FunctionBlock ||
                category == DataTypeCategory.Program ||
                category == DataTypeCategory.Array)
                return true;
            return false;
        }

        /// <summary>
        /// Like IsComplexType, but without arrays.
        /// </summary>
        public static bool IsStructType(DataTypeCategory category)
        {
            if (category == DataTypeCategory.Struct ||
                category == DataTypeCategory.Function ||
                category == DataTypeCategory.FunctionBlock ||
                category == DataTypeCategory.Program)
                return true;

            return false;
        }

        /// <summary>
        /// Differs from IsPrimitiveType: it counts Bitset but not SubRange or Pointer. ArrayType
        /// overrides it to return false.
        /// </summary>
        public virtual bool IsSimple
        {
            get
            {
                if (Category == DataTypeCategory.Primitive ||
                    Category == DataTypeCategory.Enum ||
                    Category == DataTypeCategory.String ||
                    Category == DataTypeCategory.Bitset)
                    return true;

                return false;
            }
        }

        public bool IsPou
        {
            get { return IsPouType(Category); }
        }

        public static bool IsGenericStringType(DataTypeCategory category)
        {

            if (category == DataTypeCategory.String)
                return true;
            return false;
        }

        /// <summary>
        /// Is the item a string type
        /// </summary>
        public bool IsString
        {
            get
            {
                return IsGenericStringType(this.Category);
            }
        }


        /// <summary>
        /// Is the item a pointer type
        /// </summary>
        public bool IsPointer
        {
            get
            {
                return IsPointerType(this.Category);
            }
        }

        public override bool Equals(object obj)
        {
            if (!(obj is DataType))
                return false;
            // Equality uses the name comparer, which matches GetHashCode below. A non-DataType
            // argument returns false.
            return DataTypeComparer.Default.Equals(this, (DataType)obj);
        }

        /// <summary>
        /// Handles a null left side: two nulls are equal, and null never equals a type. Otherwise
        /// Equals, and so the name comparer, decides.
        /// </summary>
        public static bool operator ==(DataType o1, DataType o2)
        {
            if (object.Equals(o1, null))
                return object.Equals(o1, o2);
            return o1.Equals(o2);
        }

        public static bool operator !=(DataType o1, DataType o2)
        {
            return !(o1 == o2);
        }

        /// <summary>
        /// Hashes the full name without regard to case, so two names that differ only in case get
        /// the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            return DataTypeComparer.Default.GetHashCode(this);
        }

        /// <summary>
        /// The raw id, used by DataTypeLocalHashComparer and by the id shortcut in
        /// DataTypeNameComparer.
        /// </summary>
        internal int LocalHashCode
        {
            get { return hashCode; }
        }

        public int Decoration
        {
            get { return this.decorationValue; }
        }

        public void SetDecoration(int decoration)
        {
            this.decorationValue = decoration;
        }


        /// <summary>
        /// Subclasses call this while the reader is on the type's start tag. A missing NameSpace
        /// attribute falls back to the site's root namespace, and a missing UniqueID leaves the
        /// name null. A missing BitSize keeps the current size, and a BitSize that is not an
        /// integer makes int.Parse throw FormatException.
        /// </summary>
        protected void ReadDataTypeAttributes(XmlReader reader)
        {
            if (reader == null) throw new ArgumentNullException("reader");

            // Namespace
            this.nameSpaceStr = reader.GetAttribute(XML_DATATYPE_NAMESPACE_ATTRIBUTE);
            if (this.nameSpaceStr == null)
                this.nameSpaceStr = this.site.RootNamespaceName;

            // typename
            this.typeName = reader.GetAttribute(XML_DATATYPE_UNIQUEID_ATTRIBUTE);

            // string bitsize value
            string bitSizeValue = reader.GetAttribute(XML_DATATYPE_BITSIZE_ELEMENT);
            if (bitSizeValue != null)
                typeBitSize = int.Parse(bitSizeValue, CultureInfo.InvariantCulture);


            // type is included by default
            this.site.AddDataType(this);
        }

        /// <summary>
        /// Writes the three attributes that ReadDataTypeAttributes reads back, with the bit size in
        /// invariant culture.
        /// </summary>
        protected void SerializeDataTypeAttributes(XmlWriter writer)
        {
            if (writer == null) throw new ArgumentNullException("writer");

            // write type namespace attribute
            writer.WriteAttributeString(
                XML_DATATYPE_NAMESPACE_ATTRIBUTE,
                this.nameSpaceStr);

            writer.WriteAttributeString(
                XML_DATATYPE_UNIQUEID_ATTRIBUTE,
                this.typeName);

            // write it
            writer.WriteAttributeString(
                XML_DATATYPE_BITSIZE_ELEMENT,
                this.typeBitSize.ToString(CultureInfo.InvariantCulture));
        }

        #region Additional Checks

        /// <summary>
        /// Does further consistency checks on data types
        /// </summary>
        protected internal virtual void CheckDataType()
        {
        }

        internal void dataTypePreCheck()
        {
        }

        #endregion

        #region Pointer


        /// <summary>
        /// A pointer TypeInfo gets 32 bits and the pointer flag, whatever the type's own size; a
        /// plain one takes the type's bit size. Both carry the namespace, name and decoration.
        /// </summary>
        public static TypeInfo CreateTypeInfo(DataType dataType, bool asPointer)
        {
            if (dataType == null)
                throw new ArgumentNullException("dataType");
            TypeInfo info;

            if (asPointer == false)
            {
                info = new TypeInfo(dataType.Namespace, dataType.Name, dataType.BitSize, false, dataType.decorationValue);
            }
            else
            {
                info = new TypeInfo(dataType.Namespace, dataType.Name, 32, true, dataType.decorationValue);
            }

            return info;
        }

        /// <summary>
        /// Creates a TypeInfo for this type, optionally as pointer
        /// </summary>
        /// <param name="asPointer"></param>
        /// <returns></returns>
        public TypeInfo CreateTypeInfo(bool asPointer)
        {
            return CreateTypeInfo(this, asPointer);

        }

        /// <summary>
        /// Returns a TypeInfo based on this type
        /// </summary>
        /// <returns></returns>
        public TypeInfo CreateTypeInfo()
        {
            return this.CreateTypeInfo(false);
        }


        /// <summary>
        /// Makes a type name out of namspace and simple name
        /// </summary>
        /// <param name="nSpace"></param>
        /// <param name="simpleName"></param>
        /// <returns></returns>
        public static string GetFullName(string nSpace, string simpleName)
        {
            return nSpace + "." + simpleName;

        }
        #endregion

        #region IDataType Interface Members

        /// <summary>
        /// ArrayType overrides this to build an identifier from the name.
        /// </summary>
        public virtual string XmlIdentifier
        {
            get { return this.Name; }
        }

        public virtual bool IsPrimitive
        {
            get { return IsPrimitiveType(typeCategory); }
        }

        public virtual bool IsContainer
        {
            get { return IsContainerType(typeCategory); }
        }

        public static bool IsContainerType(DataTypeCategory cat)
        {
            return
                cat == DataTypeCategory.Array ||
                cat == DataTypeCategory.Struct ||
                cat == DataTypeCategory.Function ||
                cat == DataTypeCategory.FunctionBlock ||
                cat == DataTypeCategory.Program;
        }

        public static bool IsPrimitiveType(DataTypeCategory cat)
        {
            if (
                cat == DataTypeCategory.Enum ||
                cat == DataTypeCategory.Primitive ||
                cat == DataTypeCategory.SubRange ||
                cat == DataTypeCategory.String ||
                cat == DataTypeCategory.Pointer)
            {
                return true;
            }
            return false;
        }

        public virtual bool IsReference
        {
            get { return IsReferenceType(Category); }
        }

        public static bool IsReferenceType(DataTypeCategory cat)
        {
            return (cat == DataTypeCategory.Reference);
        }
        #endregion

        #region Properties

        /// <summary>
        /// Always throws NotSupportedException; the attributes field is not exposed through it.
        /// </summary>
        public ITypeAttributeCollection Attributes => throw new NotSupportedException();

        #endregion

        #region Constants

        // constants to be used during deserialization
        public const string XML_DATATYPE_ELEMENT = "DataType";
        /// <summary>
        /// Has the same text as ArrayType.XML_ARRAY_DATATYPE, the element that holds an array's
        /// element type name.
        /// </summary>
        public const string XML_BASETYPE_ELEMENT = "BaseType";
        public const string XML_DATATYPE_NAME_ELEMENT = "Name";
        /// <summary>
        /// Used as an attribute name, not an element name, by the attribute reader and writer.
        /// </summary>
        public const string XML_DATATYPE_BITSIZE_ELEMENT = "BitSize";

        public const string XML_COMMENT_ELEMENT = "Comment";
        // needed by all types
        public const string XML_DATATYPE_UNIQUEID_ATTRIBUTE = "UniqueID";
        public const string XML_DATATYPE_NAMESPACE_ATTRIBUTE = "NameSpace";

        public const string XML_NAME_REPLACE_EXISTING_ATTRIBUTE = "ReplaceExisting";
        /// <summary>
        /// Attribute Name to flag readonlyness
        /// </summary>
        protected const string XML_NAME_READONLY_ATTRIBUTE = "ReadOnly";

        /// <summary>
        /// Attribute Name of the folder
        /// </summary>
        protected const string XML_NAME_FOLDER_ATTRIBUTE = "Folder";


        /// <summary>
        /// SubItem-Element
        /// </summary>
        protected const string XML_SUBITEM_ELEMENT = "SubItem";

        protected const string XML_INTERFACE_ELEMENT = "Interface";
        #endregion

        #region protected members

        /// <summary>
        /// Shared by all instances and sites; it starts at the bottom of the custom id range.
        /// </summary>
        private static int _nextFreeHashId = customTypesLower;
        /// <summary>
        /// Ids from 1000 up to but not including 0x70000000 form the custom range that the copy
        /// constructor checks; ids below 1000 lie outside it.
        /// </summary>
        private const int customTypesLower = 1000;
        private const int customTypesUpper = 0x70000000;

        /// <summary>
        /// The owning namespace; it is null only when a null site was given to a constructor that
        /// allows one.
        /// </summary>
        protected INamespace site;
        protected bool buildIn = false;
        protected DataTypeCategory typeCategory;
        protected string commentStr = string.Empty;

        protected string typeName = string.Empty;

        protected string nameSpaceStr = string.Empty;

        /// <summary>
        /// The id used for the local hash comparison; every constructor replaces the -1.
        /// </summary>
        protected int hashCode = -1;
        /// <summary>
        /// Stays -1 unless it is set by the built-in constructor, a copy or SetDecoration.
        /// </summary>
        protected int decorationValue = -1;
        protected int typeBitSize;

        protected TypeAttributeCollection attributes;
        #endregion

    }
}
