/*
 * Describes an array data type as an element type held as a TypeInfo plus a collection of
 * dimensions, with a bit size derived from the two. The element type is looked up by short name
 * through the INamespace site only when first needed, and a successful lookup replaces the stored
 * TypeInfo, so calcSize reads ElementType before it uses the element bit size. An instance can be
 * built from explicit dimensions, from a single element count, as a copy into another site, or
 * from an XML Array element, which SerializeType writes back in the same shape. Static helpers
 * convert between a flat element number and per-dimension indexes, with the first dimension
 * varying fastest.
 */
namespace TwinCAT.Utilities.DataTypes;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using System.Globalization;
using System.Collections;

using TwinCAT.TypeSystem;
using TwinCAT.Core;


public class ArrayType : DataType, IArrayType
{

    #region Constructors

    #region Private/Friend Constructors

    /// <summary>
    /// Holds the element type as last known: it starts as given or as read from XML, and
    /// ElementType replaces it with the resolved type's info while keeping the pointer flag.
    /// </summary>
    protected TypeInfo elementTpInfo;
    /// <summary>
    /// Caches the resolved element type; it stays null until a site lookup succeeds, so a failed
    /// lookup is tried again on every ElementType read.
    /// </summary>
    DataType _elementType;

    #endregion Private/Friend Contstructors
    #region Public Constructors

    /// <summary>
    /// The base gets bit size -1 and a name built from the element type and dimensions; calcSize
    /// then replaces the size when the element size is known. At least one dimension is required.
    /// </summary>
    public ArrayType(
        string nSpace,
        IList<IDimension> dimensions,
        TypeInfo elementTypeInfo,
        INamespace site
        )
        : base(
            DataTypeCategory.Array,
            DataTypeFactory.CreateArrayName(elementTypeInfo.Name, elementTypeInfo.IsPointer, dimensions),
            nSpace,
            -1,
            site
            )
    {

        if (dimensions == null) throw new ArgumentNullException("dimensions");
        if (dimensions.Count == 0) throw new ArgumentOutOfRangeException("dimensions");
        if (elementTypeInfo == null) throw new ArgumentNullException("elementTypeInfo");

        this._dimensions = new DimensionCollection(dimensions);
        this.elementTpInfo = elementTypeInfo;
        // Runs after both fields are set, because it multiplies the element bit size by the
        // dimension element count.
        calcSize();
    }

    /// <summary>
    /// Builds a one-dimensional array from a plain element count, using a single Dimension made
    /// from that count.
    /// </summary>
    public ArrayType(
        string nSpace,
        int elements,
        TypeInfo elementTypeInfo,
        INamespace site
        )
        : base(
            DataTypeCategory.Array,
            DataTypeFactory.CreateArrayName(elementTypeInfo.Name, elements),
            nSpace,
            -1,
            site
        )
    {
        if (elementTypeInfo == null) throw new ArgumentNullException("elementTypeInfo");

        this._dimensions = new DimensionCollection();
        this._dimensions.Add(new Dimension(0, 0, elements));
        this.elementTpInfo = elementTypeInfo;
        calcSize();
    }

    /// <summary>
    /// Copies the array into another site. The base copy may assign a fresh id and takes the site's
    /// root namespace, and _elementType is not carried over, so the element type is looked up again
    /// in the new site on first use.
    /// </summary>
    public ArrayType(ArrayType other, INamespace site) :
        base((DataType)other, site
        )
    {
        this._dimensions = new DimensionCollection(other._dimensions);
        this.elementTpInfo = other.elementTpInfo;
        calcSize();
    }
    #endregion Public Constructors

    // Deserialization from XML
    public ArrayType(XmlReader reader, INamespace site)
        : base(site)
    {
        // The site is needed both to register this type and to resolve the element type name.
        if (reader == null) throw new ArgumentNullException("reader");
        if (site == null) throw new ArgumentNullException("site");

        // Attributes are read while the reader still sits on the Array start tag; ReadStartElement
        // then moves inside it.
        ReadDataTypeAttributes(reader);
        reader.ReadStartElement();

        reader.MoveToContent();

        // Walks the children until the closing Array tag; BaseType and Dimensions may come in any
        // order, and unknown elements are skipped whole.
        while (!reader.EOF)
        {
            // we've done all the child elements
            if (reader.NodeType == XmlNodeType.EndElement &&
                reader.Name == XML_ARRAY_ELEMENT)
            {
                reader.ReadEndElement();
                reader.MoveToContent();
                break;
            }

            if (reader.NodeType == XmlNodeType.Element)
            {
                if (reader.Name == XML_ARRAY_DATATYPE)
                {
                    // Only the short element type name is stored in XML, which matches what
                    // SerializeType writes.
                    string sElementType = reader.ReadElementString();

                    DataType dataType;
                    // A known name yields a TypeInfo built from that type with the pointer flag
                    // cleared. An unknown name is kept under the root namespace with bit size -1,
                    // so calcSize leaves the bit size from the BitSize attribute in place.
                    if (site.TryGetShortNameType(sElementType, out dataType))
                        this.elementTpInfo = dataType.CreateTypeInfo(false);
                    else
                        elementTpInfo = new TypeInfo(site.RootNamespaceName, sElementType, -1);
                    reader.MoveToContent();
                }

                else if (reader.Name == "Dimensions")
                    this._dimensions = new DimensionCollection("Dimensions", reader);
                else
                {
                    // Skip moves past the whole unknown element, including its children.
                    reader.Skip();
                    reader.MoveToContent();
                }
            }
            else
            {
                // Text, whitespace and other non-element nodes are stepped over one at a time.
                reader.Read();
                reader.MoveToContent();
            }
        }
        // Without a Dimensions child the field keeps its initial empty collection.
        calcSize();
        dataTypePreCheck();
    }

    /// <summary>
    /// Sets the array bit size to the element bit size times the dimension element count, but only
    /// under normal alignment and only when the element size is positive; otherwise the earlier bit
    /// size stays. For example, a 16-bit element and a collection reporting 12 elements give 192
    /// bits.
    /// </summary>
    void calcSize()
    {
        // Reading ElementType first may resolve the element through the site and replace
        // elementTpInfo, so the bit size used below comes from the resolved type.
        IDataType et = ElementType;
        if (this.site.Alignment == AlignmentType.Normal)
        {
            if (null != this.elementTpInfo && this.elementTpInfo.BitSize > 0)
                this.typeBitSize = this.elementTpInfo.BitSize * this._dimensions.ElementCount;
        }
    }

    #endregion

    #region Properties
    /// <summary>
    /// Returns the type info of the element
    /// </summary>
    public TypeInfo ElementTypeInfo
    {
        get
        {
            return elementTpInfo;
        }
    }

    /// <summary>
    /// Returns the datatype of the array elements
    /// </summary>
    public IDataType ElementType
    {
        get
        {
            // The lookup runs only while nothing is cached; a missing site returns null without
            // caching anything.
            if (_elementType == null && elementTpInfo != null)
            {
                bool asPtr = elementTpInfo.IsPointer;
                if (site == null)
                {
                    return null;
                }
                // On success the TypeInfo is rebuilt from the resolved type with the earlier
                // pointer flag, so a pointer element gets bit size 32.
                if (site.TryGetShortNameType(elementTpInfo.Name, out _elementType))
                    elementTpInfo = _elementType.CreateTypeInfo(asPtr);
            }
            return _elementType;
        }
    }

    /// <summary>
    /// Returns the name of the element type
    /// </summary>
    public string ElementTypeName
    {
        get
        {
            // Returns an empty string rather than null when no element info is set.
            if (elementTpInfo != null)
                return elementTpInfo.Name;
            return string.Empty;
        }
    }
    /// <summary>
    /// Is the array jagged ( = more than one dimension)
    /// </summary>
    public bool IsJagged
    {
        // This depends on array element types nested inside each other, not on the dimension
        // count: a two-dimensional array of a non-array type has level 1 and is not jagged.
        get { return this.JaggedLevel > 1; }
    }

    /// <summary>
    /// Returns the nest level of a jagged-array
    /// </summary>
    public int JaggedLevel
    {
        get
        {
            // Counts this array plus each nested array element type; each step reads ElementType,
            // so the nested types get resolved on the way. An array of arrays of a non-array type
            // gives 2.
            int count = 1;
            IArrayType arrayType = this;
            while (arrayType.ElementType != null && arrayType.ElementType.Category == DataTypeCategory.Array)
            {
                count++;
                arrayType = (IArrayType)arrayType.ElementType;
            }
            return count;
        }
    }
    #endregion Properties


    /// <summary>
    /// Writes the same shape the XML constructor reads: an Array start tag with namespace, name and
    /// bit size attributes, the element's short name as BaseType, then the dimensions.
    /// </summary>
    public override void SerializeType(XmlWriter writer)
    {

        if (writer == null) throw new ArgumentNullException("writer");

        writer.WriteStartElement(XML_ARRAY_ELEMENT);

        SerializeDataTypeAttributes(writer);

        // With no element info, BaseType is left out, and reading the XML back leaves
        // elementTpInfo null.
        if (this.elementTpInfo != null)
            writer.WriteElementString(XML_ARRAY_DATATYPE, this.elementTpInfo.Name);

        this._dimensions.Serialize(writer);

        writer.WriteEndElement();
    }


    public IDimensionCollection Dimensions
    {
        get
        {
            // Callers get a read-only view; DimensionsInternal below exposes the collection
            // itself.
            return _dimensions.AsReadOnly();
        }
    }

    /// <summary>
    /// Hidden from editor browsing. The bit size is computed only at construction, so it does not
    /// follow changes made through this collection.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public DimensionCollection DimensionsInternal
    {
        get { return _dimensions; }
    }


    /// <summary>
    /// Multiplies the element counts of all dimensions; an empty list gives 0, not 1. Dimensions of
    /// 3 and 4 elements give 12.
    /// </summary>
    public static int GetElementCount(IList<IDimension> dimensions)
    {
        if (dimensions == null) throw new ArgumentNullException("dimensions");

        int count = 0;

        if (dimensions.Count > 0)
        {
            count = 1;
            foreach (IDimension dim in dimensions)
            {
                count *= dim.ElementCount;
            }
        }

        return count;
    }

    protected internal override void CheckDataType()
    {
        // Checks the element type before the base; the element type must be a DataType for the
        // cast.
        if ((ElementType) != null)
            ((DataType)ElementType).CheckDataType();

        base.CheckDataType();
    }

    public override bool IsUserType
    {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// Turns the type name into an identifier: spaces become underscores, square brackets are
    /// dropped and commas become x, so the name 'A [1,2]' gives 'A_1x2'.
    /// </summary>
    public override string XmlIdentifier
    {
        get
        {
            return base.typeName.Replace(' ', '_').Replace("[", "").Replace("]", "").Replace(',', 'x');
        }
    }

    public int[] GetIndexesFromElementNumber(int elementNumber)
    {
        return GetIndexesFromElementNumber(Dimensions, elementNumber);
    }

    /// <summary>
    /// Converts a flat element number to indexes, with the first dimension varying fastest. Take
    /// dimensions of 3 elements from 0 and 4 elements from 1, and number 7: the last dimension has
    /// factor 3, so 7/3 = 2 with remainder 1, giving index 2+1 = 3; the first has factor 1, giving
    /// index 1. The result is [1,3].
    /// </summary>
    public static int[] GetIndexesFromElementNumber(IList<IDimension> dimensions, int elementNumber)
    {
        if (dimensions == null) throw new ArgumentNullException("dimensions");
        if (elementNumber < 0) throw new ArgumentOutOfRangeException("elementNumber");

        int[] indexes = new int[dimensions.Count];
        int eleNo = elementNumber;

        // Runs from the last dimension down, so each step removes the largest stride first.
        for (int i = dimensions.Count - 1; i >= 0; i--)
        {
            int dimensionFactor = getDimensionFactor(dimensions, i);
            int index = eleNo / dimensionFactor;
            eleNo %= dimensionFactor;
            // Adding the lower bound turns the zero-based offset into the array's own index.
            indexes[i] = index + dimensions[i].LowerBound;
        }
        return indexes;
    }

    public int GetElementNumberFromIndexes(int[] indexes)
    {
        return GetElementNumberFromIndexes(Dimensions, indexes);
    }

    /// <summary>
    /// Inverse of GetIndexesFromElementNumber: it sums each zero-based offset times its dimension
    /// factor, so [1,3] with the dimensions above gives 1*1 + 2*3 = 7. The indexes array needs at
    /// least one entry per dimension.
    /// </summary>
    public static int GetElementNumberFromIndexes(IList<IDimension> dimensions, int[] indexes)
    {
        if (dimensions == null) throw new ArgumentNullException("dimensions");
        if (indexes == null) throw new ArgumentNullException("indexes");

        int elementNumber = 0;

        for (int i = 0, idx; i < dimensions.Count; i++)
        {
            idx = indexes[i] - dimensions[i].LowerBound;
            elementNumber += idx * getDimensionFactor(dimensions, i);
        }
        return elementNumber;
    }

    /// <summary>
    /// The stride of a dimension is the product of the element counts of all dimensions before it,
    /// so dimension 0 always has factor 1.
    /// </summary>
    static int getDimensionFactor(IList<IDimension> dimensions, int dimension)
    {
        int factor = 1;

        for (int i = 0; i < dimension; i++)
            factor *= dimensions[i].ElementCount;

        return factor;
    }

    /// <summary>
    /// Appends one bracketed index per entry in invariant culture: 'a' with [1,3] gives 'a[1][3]'.
    /// </summary>
    public static string GetArrayElementName(string instanceName, int[] indexes)
    {
        if (string.IsNullOrEmpty("instanceName")) throw new ArgumentNullException("instanceName");
        if (indexes == null) throw new ArgumentNullException("indexes");

        string name = instanceName;
        for (int i = 0, cnt = indexes.GetLength(0); i < cnt; i++)
        {
            name += string.Format(CultureInfo.InvariantCulture, "[{0}]", indexes[i]);
        }
        return name;
    }

    /// <summary>
    /// Arrays hold elements, so they count as containers and never as primitive or simple types.
    /// </summary>
    public override bool IsContainer { get { return true; } }
    public override bool IsPrimitive { get { return false; } }
    public override bool IsSimple { get { return false; } }
    public bool IsOversampled { get { return false; } }

    #region Constants

    /// <summary>
    /// Outer Element
    /// </summary>
    public const string XML_ARRAY_ELEMENT = "Array";

    /// <summary>
    /// inner element
    /// </summary>
    internal const string XML_ARRAY_DATATYPE = "BaseType";

    #endregion
    /// <summary>
    /// Starts empty, so the XML constructor still has a collection when no Dimensions child is
    /// read.
    /// </summary>
    DimensionCollection _dimensions = new DimensionCollection();
}
