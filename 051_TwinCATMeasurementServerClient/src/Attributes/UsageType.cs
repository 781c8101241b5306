namespace TwinCAT.Measurement.Server.Client.Attributes;

/// <summary>
/// Values of the <see cref="Usage"/> attribute.
/// </summary>
public static class UsageType
{
    public const string Show = Usage.SHOW;
    public const string Hide = Usage.HIDE;
    public const string Optional = Usage.OPTIONAL;
}

/// <summary>
/// Values of the <see cref="Category"/> attribute.
/// </summary>
public static class CategoryType
{
    public const string Flags = "Flags";
    public const string Timeout = "Timeout";
    public const string Type = "Type";
    public const string Input = "Input";
    public const string Enum = "Enum";
    public const string Value = "Value";
}

/// <summary>
/// Encoding of a string property in the binary format (<see cref="StringEncodingAttribute"/>).
/// </summary>
public enum EncodingType : uint
{
    ENCODINGTYPE_UTF8 = 0,
    ENCODINGTYPE_UTF16 = 1,
    ENCODINGTYPE_UTF32 = 2,
    ENCODINGTYPE_ASCII = 3,
}
