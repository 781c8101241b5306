namespace TwinCAT.Utilities.DataTypes;

using System;
using System.Xml;
using System.Globalization;
using TwinCAT.TypeSystem;


/// <summary>
/// The <see cref="IDimension">dimension</see> information is serialized in the following format:
/// <example>
/// <code>
/// &lt;Dimension&gt;
///     &lt;LBound&gt;1&lt;/LBound&gt;
///     &lt;Elements&gt;1&lt;/Elements&gt;
/// &lt;/Dimension&gt;
/// </code>
/// </example>
/// </summary>
[Serializable]
public struct Dimension : IDimension
{
    public const string XML_DIMENSION_ELEMENT = "Dimension";
    public const string XML_ARRAYINFO_ELEMENT = "ArrayInfo";
    private const string XML_ARRAYINFO_LB = "LBound";
    private const string XML_ARRAYINFO_ELEMENTS = "Elements";

    private int _lowerBound;
    private int _elements;
    private int _index;	    

    /// <summary>
    /// Reads &amp;lt;rootName&amp;gt; with LBound before Elements; that order is required because
    /// ReadElementString reads sequentially.
    /// </summary>
    public Dimension(string rootName, int index, XmlReader reader)
    {
        // check args
        if(string.IsNullOrEmpty(rootName))
        {
            throw new ArgumentOutOfRangeException(nameof(rootName));
        }

        if(reader == null)
        {
            throw new ArgumentNullException(nameof(reader));
        }

        _index = index;
        reader.ReadStartElement(rootName);
        reader.MoveToContent();
        _lowerBound		= int.Parse(reader.ReadElementString(XML_ARRAYINFO_LB), CultureInfo.InvariantCulture);
        _elements		= int.Parse(reader.ReadElementString(XML_ARRAYINFO_ELEMENTS), CultureInfo.InvariantCulture);                
        reader.ReadEndElement();
        reader.MoveToContent();
    }

    public Dimension(int index, int lowerBound, int elements)
    {
        _index = index;
        _lowerBound = lowerBound;
        _elements = elements;                    
    }

    /// <summary>
    /// Serializes the <see cref="Dimension">dimension</see> to the given writer.
    /// </summary>
    /// <param name="writer">The maintained writer instance.</param>
    /// <exception cref="ArgumentNullException">All arguments must be non null.</exception>
    public void Serialize(XmlWriter writer)
    {
        // check args
        if(writer == null)
        {
            throw new ArgumentNullException(nameof(writer));
        }

        writer.WriteStartElement(XML_DIMENSION_ELEMENT);
        writer.WriteElementString(XML_ARRAYINFO_LB, _lowerBound.ToString(CultureInfo.InvariantCulture));
        writer.WriteElementString(XML_ARRAYINFO_ELEMENTS, _elements.ToString(CultureInfo.InvariantCulture));
        writer.WriteEndElement();
    }

    /// <summary>
    /// The lower bound.
    /// </summary>
    public int LowerBound
    {
        get { return _lowerBound; }
    }

    /// <summary>
    /// The upper bound.
    /// </summary>
    public int UpperBound
    {
        // lowerBound 1 with 10 elements gives upper bound 10.
        get { return _lowerBound + _elements - 1; }
    }

    /// <summary>
    /// The number of contained elements.
    /// </summary>
    public int ElementCount
    {
        get { return _elements; }
    }

    /// <summary>
    /// Returns a human readable and culture invariant string representation of the 
    /// current instance.
    /// </summary>
    /// <returns>The requested string.</returns>
    public override string ToString()
    {
        return string.Format(CultureInfo.InvariantCulture, "{0}..{1}", _lowerBound, UpperBound);
    }

    ///<summary>
    ///Determines whether the specified <see cref="System.Object"/> is equal to this instance.
    ///</summary>
    ///<param name="obj">The <see cref="Dimension"/> to compare with the current <see cref="Dimension"/>.</param>
    ///<returns>
    ///<c>true</c> if the specified <see cref="System.Object"/> is equal to the current <see cref="System.Object"/>; otherwise, <c>false</c>.
    ///</returns>
    public override bool Equals(object? obj)
    {
        // check args
        if (!(obj is Dimension))
        {
            return false;
        }

        return Equals((Dimension)obj);
    }

    /// <summary>
    /// Equality compares bounds and element count only; DimensionIndex is ignored, as it is in the
    /// hash.
    /// </summary>
    public bool Equals(Dimension obj)
    {
        // compare bounds
        if (!_lowerBound.Equals(obj._lowerBound))
        {
            return false;
        }
        if (!this.ElementCount.Equals(obj._elements))
        {
            return false;
        }

        return true;
    }

    public static bool operator ==(Dimension v1, Dimension v2)
    {
        return v1.Equals(v2);
    }

    public static bool operator !=(Dimension v1, Dimension v2)
    {
        return !(v1 == v2);
    }

    ///<summary>
    ///Returns a hash code for this instance.
    ///</summary>
    ///<returns>
    ///A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
    ///</returns>
    public override int GetHashCode()
    {
        // Overflow wraps silently in the default unchecked context, which is fine for a hash.
        int hashCode = 10;
        hashCode = 91 * hashCode + _lowerBound;
        hashCode = 91 * hashCode + _elements;

        return hashCode;
    }

    public int DimensionIndex
    {
        get { return _index; }
    }

}
