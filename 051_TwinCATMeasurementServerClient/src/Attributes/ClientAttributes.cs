using System.Diagnostics;

namespace TwinCAT.Measurement.Server.Client.Attributes;

/// <summary>
/// Base Attribute which is only used by GUI
/// </summary>
[AttributeUsage(AttributeTargets.Class | System.AttributeTargets.Enum | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
public abstract class ClientAttribute : Attribute
{
    /// <summary>
    /// Key Property
    /// </summary>
    public abstract string Key { get; }

    /// <summary>
    /// Value is stored as given; only the Key differs between subclasses, and each fixes it to its
    /// own KEY constant.
    /// </summary>
    public ClientAttribute(string value)
    {
        Value = value;
    }

    /// <summary>
    /// Value Property
    /// </summary>
    public string Value { get; private set; }
}

/// <summary>
/// Defines if the property should be shown in the GUI
/// </summary>
[DebuggerDisplay("{Value}")]
public class Usage : ClientAttribute
{
    /// <summary>
    /// These constants name the expected values, but the constructor accepts any string, so none of
    /// them is enforced.
    /// </summary>
    public const string KEY = "Usage";
    public const string SHOW = "Show";
    public const string HIDE = "Hide";
    public const string OPTIONAL = "Optional";

    public Usage(string value) : base(value) { }

    /// <inheritdoc />
    public override string Key { get { return KEY; } }
}

/// <summary>
/// Defines if another property must be used
/// </summary>
[DebuggerDisplay("{Value}")]
public class Related : ClientAttribute
{
    public const string KEY = "Related";

    /// <summary>
    /// Unlike the subclasses that call ToString, a null value is stored here as null.
    /// </summary>
    public Related(string value) : base(value) { }

    /// <inheritdoc />
    public override string Key { get { return KEY; } }
}

/// <summary>
/// Defines the category
/// </summary>
[DebuggerDisplay("{Value}")]
public class Category : ClientAttribute
{
    public const string KEY = "Category";

    /// <summary>
    /// Calling ToString on a string returns the same string, but a null value throws here.
    /// </summary>
    public Category(string value) : base(value.ToString()) { }

    /// <inheritdoc />
    public override string Key { get { return KEY; } }
}

/// <summary>
/// Defines the display name
/// </summary>
[DebuggerDisplay("{Value}")]
public class DisplayName : ClientAttribute
{
    public const string KEY = "DisplayName";

    public DisplayName(string value) : base(value.ToString()) { }

    /// <inheritdoc />
    public override string Key { get { return KEY; } }
}

/// <summary>
/// Defines the display name of a enum value
/// </summary>
[DebuggerDisplay("{Value}")]
public class EnumDisplayName : ClientAttribute
{
    public const string KEY = "EnumDisplayName";

    public EnumDisplayName(string value) : base(value.ToString()) { }

    /// <inheritdoc />
    public override string Key { get { return KEY; } }
}

/// <summary>
/// Defines the display description
/// </summary>
[DebuggerDisplay("{Value}")]
public class Description : ClientAttribute
{
    public const string KEY = "Description";

    public Description(string value) : base(value.ToString()) { }

    /// <inheritdoc />
    public override string Key { get { return KEY; } }
}

/// <summary>
/// Defines the code generation id
/// </summary>
[DebuggerDisplay("{Value}")]
public class CodeGenerationId : ClientAttribute
{
    public const string KEY = "CodeGenerationId";

    public CodeGenerationId(string value) : base(value.ToString()) { }

    /// <inheritdoc />
    public override string Key { get { return KEY; } }
}

/// <summary>
/// Defines if a client disconnect is required
/// </summary>
[DebuggerDisplay("{Value}")]
public class NeedDisconnect : ClientAttribute
{
    public const string KEY = "NeedDisconnect";

    /// <summary>
    /// The bool is stored as its ToString text, "True" or "False", so readers must compare against
    /// that exact text.
    /// </summary>
    public NeedDisconnect(bool value) : base(value.ToString()) { }

    /// <inheritdoc />
    public override string Key { get { return KEY; } }
}

/// <summary>
/// Defines the icon of the payload type fo the WBC property browser
/// </summary>
[DebuggerDisplay("{Value}")]
public class WBC_Icon256 : ClientAttribute
{
    /// <summary>
    /// The key repeats the class name exactly, underscore and digits included, like every other KEY
    /// in this file.
    /// </summary>
    public const string KEY = "WBC_Icon256";

    public WBC_Icon256(string value) : base(value) { }

    /// <inheritdoc />
    public override string Key { get { return KEY; } }
}

/// <summary>
/// Defines the icon of the payload type fo the WBC toolbox
/// </summary>
[DebuggerDisplay("{Value}")]
public class WBC_Icon16 : ClientAttribute
{
    public const string KEY = "WBC_Icon16";

    public WBC_Icon16(string value) : base(value) { }

    /// <inheritdoc />
    public override string Key { get { return KEY; } }
}
