using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// Marks a class as the content of a payload that the serializers write to and read from the server.
/// </summary>
public interface IPayloadContent
{
}

/// <summary>
/// Base class of the indications, responses and infos exchanged with the server.
/// </summary>
public abstract class PayloadContent : IPayloadContent
{
}

/// <summary>
/// Marks the payload lists.
/// </summary>
public interface IPayloadCollection
{
}

/// <summary>
/// List of payload elements; serialized as a count followed by the elements.
/// </summary>
public class PayloadCollection<T> : List<T>, IPayloadCollection
{
    public PayloadCollection()
    {
    }

    public PayloadCollection(IEnumerable<T> items) : base(items)
    {
    }
}

/// <summary>
/// Common head of the indications that create a kernel object in a runtime (name, task, initial state, dependencies);
/// the object's own configuration follows from property 11 on.
/// </summary>
public abstract class KernelObjectIndicationPayload : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    [PropertyOrder(2)]
    public uint TaskId { get; set; }

    [PropertyOrder(3)]
    public ushort State { get; set; }

    [PropertyOrder(4)]
    [BinIgnore]
    [XmlIgnore]
    [JsonIgnore]
    public ObjectState ObjectState
    {
        get => (ObjectState)State;
        set => State = (ushort)value;
    }

    [PropertyOrder(5)]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Names of the objects that must exist before this one is created.
    /// </summary>
    [PropertyOrder(6)]
    public PayloadCollection<string> DependsOn { get; set; } = new PayloadCollection<string>();

    /// <summary>
    /// Replaces the dependencies; empty names are skipped.
    /// </summary>
    public void SetDependsOn(IEnumerable<string> names)
    {
        DependsOn = new PayloadCollection<string>(names.Where(n => !string.IsNullOrEmpty(n)));
    }
}

/// <summary>
/// Elements added to or removed from a server node.
/// </summary>
public class ContentChangedEventArgs<T> : EventArgs
{
    public ContentChangedEventArgs(T[]? added, T[]? removed)
    {
        Added = added;
        Removed = removed;
    }

    public T[]? Added { get; }

    public T[]? Removed { get; }
}
