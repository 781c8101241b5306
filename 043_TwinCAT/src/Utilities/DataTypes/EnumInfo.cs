namespace TwinCAT.Utilities.DataTypes;

using System;
using System.Xml;
using System.Globalization;
using TwinCAT.TypeSystem;

/// <summary>
/// Represents information about the <see cref="DataType">data type</see> a <see cref="IField">field</see>'s 
/// value and name.
/// </summary>
[Serializable]
public class EnumInfo
{
    #region Constants
    /// <summary>
    /// The xml element identifier
    /// </summary>
    public const string XML_ENUMINFO_ELEMENT = "EnumInfo";

    private const string XML_TEXT_ELEMENT = "Text";
    private const string XML_ENUM_ELEMENT = "Enum";
    #endregion

    #region Fields
    private string name;
    private int value;
    #endregion

    #region Construction
    public EnumInfo(string name, int value)
    {
        this.name = name;
        this.value = value;
    }

    /// <summary>
    /// Expects a Text element followed by an Enum element holding an invariant integer; another
    /// order throws.
    /// </summary>
    public EnumInfo(XmlReader reader)
    {
        // check args
        if (reader == null)
        {
            throw new ArgumentNullException(nameof(reader));
        }

        name = reader.ReadElementString(XML_TEXT_ELEMENT);
        value = int.Parse(reader.ReadElementString(XML_ENUM_ELEMENT), CultureInfo.InvariantCulture);
    }
    #endregion

    #region Properties
    /// <summary>
    /// Returns the name.
    /// </summary>
    public string Name
    {
        get { return name; }
    }

    /// <summary>
    /// Returns the value.
    /// </summary>
    public int Value
    {
        get { return this.value; }
    }
    #endregion

    #region Methods
    public EnumField ToEnumField()
    {
        return new EnumField(name, value);
    }
    #endregion
}
