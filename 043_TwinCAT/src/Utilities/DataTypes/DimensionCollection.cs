namespace TwinCAT.Utilities.DataTypes;

using System;
using System.Text;
using System.Xml;
using System.Collections.Generic;

/// <summary>
/// Represents a collection of <see cref="IDimension">dimension</see> instances and
/// implements the <see cref="IList{T}"/> interface.
/// Each instance is serialized in the following format:
/// <p/>
/// <example>
/// <code>
/// &lt;Dimensions&gt;
///  &lt;Dimension&gt;
///     &lt;LBound&gt;1&lt;/LBound&gt;
///     &lt;Elements&gt;10&lt;/Elements&gt;
///  &lt;/Dimension&gt;
///  &lt;!-- more dimensions -- &gt;
/// &lt;/Dimensions&gt;
/// </code>
/// </example>
/// </summary>
public class DimensionCollection : TwinCAT.TypeSystem.DimensionCollection
{
    public const string XML_DIMENSIONS_ELEMENT = "Dimensions";

    /// <summary>
    /// Initializes a new instance.
    /// </summary>
    public DimensionCollection()
        : base()
    {
    }

    /// <summary>
    /// Initializes a new instance.
    /// </summary>
    /// <param name="other">Contains all <see cref="IDimension">dimension</see>s to copy.</param>
    public DimensionCollection(IEnumerable<IDimension> other)
    {
        foreach (var item in other)
        {
            Add(item);
        }
    }
    /// <summary>
    /// Initializes a new instance and adds all <see cref="IDimension">dimension</see>s of the
    /// given collection to itself.
    /// </summary>
    /// <param name="other">The collection instance to copy.</param>
    public DimensionCollection(IEnumerable<Dimension> other)
    {
        foreach (var item in other)
        {
            Add(item);
        }
    }


    /// <summary>
    /// Deserializes a collection of dimensions out of the given XML stream.
    /// </summary>
    public DimensionCollection(string rootName, XmlReader reader)
    {
        int index = 0;
        // check args
        if (string.IsNullOrEmpty(nameof(rootName)))
        {
            throw new ArgumentOutOfRangeException(nameof(rootName) );
        }

        if (reader == null)
        {
            throw new ArgumentNullException(nameof(reader));
        }

        // Any start element name is accepted here, and rootName is only used to detect the closing
        // element.
        reader.ReadStartElement();
        reader.MoveToContent();
        // Unknown child elements are skipped, and non-element nodes are stepped over one by one
        // until the matching end element is reached.
        while (!reader.EOF)
        {
            // we have reached the end of this element and exit the loop
            if(reader.NodeType == XmlNodeType.EndElement && reader.Name == rootName)
            {
                reader.ReadEndElement();
                reader.MoveToContent();
                return;
            }

            if(reader.NodeType == XmlNodeType.Element)
            {
                switch(reader.Name)
                {
                    case Dimension.XML_DIMENSION_ELEMENT:
                        // Indices are assigned in document order, starting at 0.
                        var dim = new Dimension(Dimension.XML_DIMENSION_ELEMENT, index++, reader);
                        Add(dim);
                        break;
                    default:
                        reader.Skip();
                        reader.MoveToContent();
                        break;
                }
                continue;
            }

            reader.Read();
            reader.MoveToContent();
        }                
    }

    /// <summary>
    /// Serializes the contained <see cref="IDimension">dimensions</see> in the the given XML write instance.
    /// <p/>
    /// Format example:
    /// <example>
    /// <code>
    /// &lt;Dimensions&gt;
    ///  &lt;Dimension&gt;
    ///     &lt;LBound&gt;1&lt;/LBound&gt;
    ///     &lt;Elements&gt;10&lt;/Elements&gt;
    ///  &lt;/Dimension&gt;
    ///  &lt;!-- more dimensions -- &gt;
    /// &lt;/Dimensions&gt;
    /// </code>
    /// </example>
    /// </summary>
    /// <param name="writer">The maintained writer.</param>
    /// <exception cref="ArgumentNullException">All arguments must be non null.</exception>
    public void Serialize(XmlWriter writer)
    {
        // check args
        if(writer == null)
        {
            throw new ArgumentNullException(nameof(writer));
        }

        // begin element
        writer.WriteStartElement(XML_DIMENSIONS_ELEMENT);
        // The cast throws if the collection holds an IDimension that is not a Dimension.
        foreach (Dimension item in this)
        {
            item.Serialize(writer);
        }
        writer.WriteEndElement();
    }

    /// <summary>
    /// Returns a human readable representation of this type.
    /// </summary>
    public override string ToString()
    {
        // Two dimensions give "[0..9,1..3]", the text used in array type names.
        var str = new StringBuilder();
        str.Append('[');
        for (int i = 0; i < Count; i++)
        {
            str.Append(this[i]);
            if (i < Count - 1)
            {
                str.Append(',');
            }
        }
        str.Append(']');

        return str.ToString();
    }

    ///<summary>
    ///Determines whether the specified <see cref="object"/> is equal to this instance.
    ///</summary>
    ///<param name="obj">The value to compare with this instance.</param>
    ///<returns>
    ///<c>true</c> if the specified <see cref="DimensionCollection"/> is equal to this instance; otherwise, <c>false</c>.
    ///</returns>
    public override bool Equals(object? obj)
    {
        // check args
        if (obj == null)
        {
            return false;
        }

        // check type
        if (GetType() != obj.GetType())
        {
            return false;
        }

        var other = (DimensionCollection)obj;
        if (Count != other.Count)
        {
            return false;
        }

        for (int i = 0; i < Count; i++)
        {
            // Dimensions are compared in order, so the same dimensions in a different order are
            // not equal.
            if (!this[i]!.Equals(other[i]))
            {
                return false;
            }
        }

        return true;
    }

    ///<summary>
    ///Determines whether the specified <see cref="object"/> instances are equal.
    ///</summary>
    ///<param name="o1">The first <see cref="DimensionCollection"/> instance.</param>
    ///<param name="o2">The second <see cref="DimensionCollection"/> instance.</param>
    ///<returns>
    ///<c>true</c> if the specified <see cref="object"/> instances are equal; otherwise, <c>false</c>.
    ///</returns>
    public static bool operator ==(DimensionCollection o1, DimensionCollection o2)
    {
        // Two nulls are equal; a null on the left with a non-null on the right is not equal.
        if (object.Equals(o1, null))
        {
            return object.Equals(o1, o2);
        }

        return o1.Equals(o2);
    }

    ///<summary>
    ///Determines whether the specified <see cref="object"/> instances are NOT equal.
    ///</summary>
    ///<param name="o1">The first <see cref="DimensionCollection"/> instance.</param>
    ///<param name="o2">The second <see cref="DimensionCollection"/> instance.</param>
    ///<returns>
    ///<c>true</c> if the specified <see cref="object"/> instances are NOT equal; otherwise, <c>false</c>.
    ///</returns>
    public static bool operator !=(DimensionCollection o1, DimensionCollection o2)
    {
        return !(o1 == o2);
    }



    ///<summary>
    ///Returns a hash code for this instance.
    ///</summary>
    ///<returns>
    ///A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
    ///</returns>
    public override int GetHashCode()
    {
        int hashCode = 10;
        foreach (var item in this)
        {
            // Hashes only Dimension items; any other IDimension makes the cast throw.
            var dim = (Dimension)item;
            hashCode = 91 * hashCode + dim.GetHashCode();
        }

        return hashCode;
    }
}
