using System.Text;

namespace TwinCAT.Measurement.Server.Client.Attributes;

/// <summary>
/// class for string encoding for attribute
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class StringEncodingAttribute : Attribute
{
    /// <summary>
    /// The encoding type for the attribute
    /// </summary>
    public EncodingType Encoding { get; }

    /// <summary>
    /// Constructor for the StringEncodingAttribute class
    /// </summary>
    /// <param name="encoding"></param>
    public StringEncodingAttribute(EncodingType encoding)
    {
        Encoding = encoding;
    }
}

/// <summary>
/// Attribute extensions
/// </summary>
public static class StringEncodingAttributeExtension
{
    /// <summary>
    /// Get the encoding method owned by the attribute
    /// </summary>
    /// <param name="encoding"></param>
    /// <returns></returns>
    public static Encoding GetEncoding(this StringEncodingAttribute? encoding)
    {
        // Properties without the attribute are encoded as UTF-8.
        if (encoding is null)
        {
            return Encoding.UTF8;
        }
        // UTF16 maps to Encoding.Unicode, which is little-endian; ASCII turns characters outside
        // ASCII into '?'; unlisted values fall back to UTF-8.
        return encoding.Encoding switch
        {
            EncodingType.ENCODINGTYPE_UTF8 => Encoding.UTF8,
            EncodingType.ENCODINGTYPE_UTF16 => Encoding.Unicode,
            EncodingType.ENCODINGTYPE_UTF32 => Encoding.UTF32,
            EncodingType.ENCODINGTYPE_ASCII => Encoding.ASCII,
            _ => Encoding.UTF8,
        };
    }
}
