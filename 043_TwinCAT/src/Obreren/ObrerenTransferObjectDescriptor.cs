using System;

namespace TwinCAT.Obreren;

/// <summary>
/// Describes a command (transfer object) of an OBREREN module: its method name, texts and the types
/// of its input and (optional) output data.
/// </summary>
public sealed class ObrerenTransferObjectDescriptor
{
    public ObrerenTransferObjectDescriptor(byte id, string methodName, string displayName, string description, Type inputType, Type? outputType = null)
    {
        ID = id;
        MethodName = methodName;
        DisplayName = displayName;
        Description = description;
        InputType = inputType;
        OutputType = outputType;
    }

    /// <summary>Gets the table ID of the command within its module.</summary>
    public byte ID { get; }

    /// <summary>Gets the method name.</summary>
    public string MethodName { get; }

    /// <summary>Gets the display name.</summary>
    public string DisplayName { get; }

    /// <summary>Gets the description.</summary>
    public string Description { get; }

    /// <summary>Gets the type of the input data (an <see cref="IObrerenTransferInput"/> or a primitive type).</summary>
    public Type InputType { get; }

    /// <summary>Gets the type of the output data, or null if the command returns none.</summary>
    public Type? OutputType { get; }
}
