/*
 * Represents a data type that stands for another type, holding the target only as a TypeInfo until
 * BaseType resolves it through the site. It can be built from a name and TypeInfo, copied from
 * another alias, or read from an XML "Alias" element with a nested "Type" element, the same shape
 * SerializeType writes. Each constructor finishes with dataTypePreCheck.
 */
namespace TwinCAT.Utilities.DataTypes;

using System;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Xml;
using TwinCAT.TypeSystem;

/// <summary>
/// Representing an alias of a type
/// </summary>
public class AliasType : DataType, IAliasType
{
    public const string XML_ALIAS_ELEMENT = "Alias";
    internal const string XML_ALIAS_TYPE = "Type";

    TypeInfo _aliasTypeInfo;
    DataType _alias;
    bool _userType = true;

    /// <summary>
    /// The bit size passed to the base comes from the aliased TypeInfo, so an alias always reports
    /// the size of its target.
    /// </summary>
    public AliasType(string shortName, string nSpace, TypeInfo baseType, INamespace site)
        : base(DataTypeCategory.Alias, shortName, nSpace, baseType.BitSize, site)
    {
        _aliasTypeInfo = baseType;
        dataTypePreCheck();
    }

    public AliasType(AliasType type, INamespace site)
        : base(type, site)
    {
        if (type == null)
            throw new ArgumentNullException("type");

        _aliasTypeInfo = type._aliasTypeInfo;
        dataTypePreCheck();
    }

    public AliasType(XmlReader reader, INamespaceManager site)
        : base(site)
    {
        if (reader == null)
            throw new ArgumentNullException("reader");

        if (site == null)
            throw new ArgumentNullException("site");

        ReadDataTypeAttributes(reader);
        reader.ReadStartElement(XML_ALIAS_ELEMENT);
        reader.MoveToContent();
        string aliasType = reader.ReadElementString(XML_ALIAS_TYPE);

        DataType dt = null;
        // If the short name is known in the site, its own TypeInfo is used; otherwise a TypeInfo
        // is made under the root namespace with the bit size this type already holds.
        if (site.TryGetShortNameType(aliasType, out dt))
        {
            // first try local namespace
            _aliasTypeInfo = dt.CreateTypeInfo(false);
        }
        else
        {
            _aliasTypeInfo = new TypeInfo(site.RootNamespaceName, aliasType, typeBitSize);
        }

        reader.ReadEndElement();
        dataTypePreCheck();
    }

    public override void SerializeType(XmlWriter writer)
    {
        if (writer == null)
            throw new ArgumentNullException("writer");

        writer.WriteStartElement(XML_ALIAS_ELEMENT);

        SerializeDataTypeAttributes(writer);
        // Only the short Name is written, so reading it back again resolves through
        // TryGetShortNameType.
        writer.WriteElementString(XML_ALIAS_TYPE, _aliasTypeInfo.Name);

        writer.WriteEndElement();
    }

    /// <summary>
    /// Gets the type information for the base type
    /// </summary>
    public TypeInfo AliasTypeInfo
    {
        get
        {
            return _aliasTypeInfo;
        }
    }

    public IDataType BaseType
    {
        get
        {
            // Lookup is lazy and cached in _alias; on success _aliasTypeInfo is replaced with one
            // built from the resolved type, and on failure null is returned and the lookup repeats
            // on the next call.
            if (_alias == null &&
                site.TryGetShortNameType(_aliasTypeInfo.Name, out _alias))
            {
                _aliasTypeInfo = _alias.CreateTypeInfo();
            }

            return _alias;
        }
    }

    public string BaseTypeName
    {
        get { return _aliasTypeInfo.FullName; }
    }

    protected internal override void CheckDataType()
    {
        base.CheckDataType();
    }

    /// <summary>
    /// Gets a flag if type is a user type or has been imported
    /// </summary>
    public override bool IsUserType
    {
        get
        {
            return _userType;
        }
    }

    internal void SetUserType(bool p)
    {
        _userType = p;
    }

    public override bool IsSimple
    {
        // Goes through BaseType; an unresolved base type answers false here.
        get
        {
            IDataType baseType = BaseType;
            return baseType != null && baseType.IsPrimitive();
        }
    }
}
