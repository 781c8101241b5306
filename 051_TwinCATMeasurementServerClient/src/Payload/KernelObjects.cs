using System.Xml.Serialization;
using Newtonsoft.Json;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// State of a kernel object in a runtime (the numbers the engine's own states use).
/// </summary>
public enum ObjectState : ushort
{
    Invalid = 0,
    Init = 1,
    PreOp = 2,
    PreOperational = PreOp,
    SafeOp = 4,
    /// <summary>Ready to run: a pipeline that waits for its first sample stays here.</summary>
    Ready = SafeOp,
    Op = 8,
    Operational = Op,
    /// <summary>Creation failed; the object cannot leave this state.</summary>
    Error = 0x10,
}

/// <summary>
/// Answer to the creation of a kernel object: its id and the state it was created in.
/// </summary>
[XmlType("ObjCreateRes")]
[JsonObject("ObjCreateRes")]
public class ObjectCreateResponse : PayloadContent
{
    [PropertyOrder(1)]
    public uint Id { get; set; }

    [PropertyOrder(2)]
    public ushort State { get; set; }

    [BinIgnore]
    [XmlIgnore]
    [JsonIgnore]
    public ObjectState ObjectState
    {
        get => (ObjectState)State;
        set => State = (ushort)value;
    }

    /// <summary>ADS port of the object (0 if it has none).</summary>
    [PropertyOrder(3)]
    public ushort Port { get; set; }
}

/// <summary>
/// A kernel object instantiated from a class id with its init data.
/// </summary>
public class TComObject : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    [PropertyOrder(2)]
    public Guid Clsid { get; set; }

    [PropertyOrder(3)]
    public uint TaskId { get; set; }

    [PropertyOrder(4)]
    public ushort State { get; set; }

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

    [XmlIgnore]
    [JsonIgnore]
    [PropertyOrder(6)]
    public byte[] InitData { get; set; } = Array.Empty<byte>();

    [BinIgnore]
    [XmlElement("InitData")]
    [JsonProperty("InitData")]
    public string InitDataString
    {
        get => Convert.ToBase64String(InitData ?? Array.Empty<byte>());
        set => InitData = value is null ? Array.Empty<byte>() : Convert.FromBase64String(value);
    }
}

/// <summary>
/// A real-time task of a runtime.
/// </summary>
public class TComTask : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    [PropertyOrder(2)]
    public ushort Port { get; set; }

    [PropertyOrder(3)]
    public ushort Priority { get; set; }

    [PropertyOrder(4)]
    public long CycleTime { get; set; }

    [PropertyOrder(5)]
    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// A pipeline: runs its stages every cycle on a task.
/// </summary>
public class Pipeline : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    [PropertyOrder(2)]
    public uint Type { get; set; }

    [PropertyOrder(3)]
    public long CycleTime { get; set; }

    [PropertyOrder(4)]
    public long Delay { get; set; }

    [PropertyOrder(5)]
    public uint Oversampling { get; set; }

    [PropertyOrder(6)]
    public uint TaskPrio { get; set; }

    [PropertyOrder(7)]
    public uint MaxContexts { get; set; }

    [PropertyOrder(8)]
    public uint QueueSize { get; set; }

    [PropertyOrder(9)]
    public uint ExecutionCount { get; set; }

    [PropertyOrder(10)]
    public PayloadCollection<Property> Properties { get; set; } = new PayloadCollection<Property>();
}

/// <summary>
/// A stage of a pipeline, run in the cycle and context given.
/// </summary>
public class Stage : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    [PropertyOrder(2)]
    public long CycleTime { get; set; }

    [PropertyOrder(3)]
    public uint ContextId { get; set; }
}

/// <summary>
/// A pool of job tasks.
/// </summary>
public class JobPool : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    [PropertyOrder(2)]
    public PayloadCollection<TComTask> Tasks { get; set; } = new PayloadCollection<TComTask>();
}

/// <summary>
/// Kind of trigger.
/// </summary>
public enum TriggerType : uint
{
    Intern = 0,
    Extern = 1,
    Script = 2,
    /// <summary>Fires on the rising edge of its input.</summary>
    Edge = 3,
}

/// <summary>
/// Options of a trigger.
/// </summary>
[Flags]
public enum TriggerFlags : uint
{
    None = 0,
    Once = 0x01,
    /// <summary>Always active (fires in every cycle).</summary>
    Constant = 0x02,
}

/// <summary>
/// A trigger: evaluates its script on the input symbols in its virtual machine.
/// </summary>
public class Trigger : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    [PropertyOrder(2)]
    public uint Type { get; set; }

    [PropertyOrder(3)]
    public uint VmOid { get; set; }

    [PropertyOrder(4)]
    public string Script { get; set; } = string.Empty;

    [PropertyOrder(5)]
    public PayloadCollection<Symbol> InputSymbols { get; set; } = new PayloadCollection<Symbol>();
}

/// <summary>
/// A virtual machine that runs trigger scripts.
/// </summary>
public class VirtualMachine : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }
}

/// <summary>
/// A data pool: keeps the samples of its symbols for reading through a send group.
/// </summary>
public class DataPool : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    [PropertyOrder(2)]
    public uint Level { get; set; }

    [PropertyOrder(3)]
    public uint BlockSize { get; set; }

    [PropertyOrder(4)]
    public PayloadCollection<FeatureSymbol> Symbols { get; set; } = new PayloadCollection<FeatureSymbol>();
}

/// <summary>
/// The input mapping of a pipeline: the symbols it copies in, per time context and data context.
/// </summary>
public class InputMapping : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    [PropertyOrder(2)]
    public uint SpinCnt { get; set; }

    [PropertyOrder(3)]
    public uint Timeout { get; set; }

    [PropertyOrder(4)]
    public uint Delay { get; set; }

    [PropertyOrder(5)]
    public PayloadCollection<Symbol> Symbols { get; set; } = new PayloadCollection<Symbol>();

    [PropertyOrder(6)]
    public PayloadCollection<TimeContextId> TimeContextIds { get; set; } = new PayloadCollection<TimeContextId>();

    [PropertyOrder(7)]
    public PayloadCollection<Payload.Kernel.ContextMapping> ContextMappings { get; set; } = new PayloadCollection<Payload.Kernel.ContextMapping>();
}

/// <summary>
/// A result handler: collects the samples of its symbols.
/// </summary>
public class ResultHandler : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    [PropertyOrder(2)]
    public uint Timeout { get; set; }

    [PropertyOrder(3)]
    public uint SamplesPerBuffer { get; set; }

    [PropertyOrder(4)]
    public PayloadCollection<Symbol> Symbols { get; set; } = new PayloadCollection<Symbol>();
}

/// <summary>
/// Trigger action: sets the state of a module.
/// </summary>
public class SetModuleState : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    [PropertyOrder(2)]
    public uint Oid { get; set; }

    [PropertyOrder(3)]
    public uint State { get; set; }
}

/// <summary>
/// Trigger action: writes parameter values of modules.
/// </summary>
public class SetModuleParameter : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    [PropertyOrder(2)]
    public PayloadCollection<ModuleParameterValue> Values { get; set; } = new PayloadCollection<ModuleParameterValue>();
}

/// <summary>
/// Status of an input handler's data stream.
/// </summary>
public struct StreamStatus : IPayloadContent
{
    [PropertyOrder(1)]
    public uint State { get; set; }

    [PropertyOrder(2)]
    public int Error { get; set; }
}

/// <summary>
/// Status of a data context.
/// </summary>
public struct DataContextStatus : IPayloadContent
{
    [PropertyOrder(1)]
    public uint State { get; set; }

    [PropertyOrder(2)]
    public int Error { get; set; }
}

/// <summary>
/// A generator that gives a constant value of a type (an input of a virtual source).
/// </summary>
public class ConstValueGenerator : PayloadContent
{
    [PropertyOrder(1)]
    public uint Flags { get; set; }

    [PropertyOrder(2)]
    public uint SortPriority { get; set; }

    [PropertyOrder(3)]
    public string TypeName { get; set; } = string.Empty;

    [XmlIgnore]
    [JsonIgnore]
    [PropertyOrder(4)]
    public byte[] Value { get; set; } = Array.Empty<byte>();

    [BinIgnore]
    [XmlElement("Value")]
    [JsonProperty("Value")]
    public string ValueString
    {
        get => Convert.ToBase64String(Value ?? Array.Empty<byte>());
        set => Value = value is null ? Array.Empty<byte>() : Convert.FromBase64String(value);
    }
}

#region Create indications

[XmlType("CreateConstValueGeneratorInd")]
[JsonObject("CreateConstValueGeneratorInd")]
public class CreateConstValueGeneratorIndication : KernelObjectIndicationPayload
{
    [PropertyOrder(11)]
    public ConstValueGenerator ConstValueGenerator { get; set; }

    public CreateConstValueGeneratorIndication() : this(new ConstValueGenerator()) { }

    public CreateConstValueGeneratorIndication(ConstValueGenerator generator) => ConstValueGenerator = generator;
}

[XmlType("CreateDataContextInd")]
[JsonObject("CreateDataContextInd")]
public class CreateDataContextIndication : KernelObjectIndicationPayload
{
    [PropertyOrder(11)]
    public DataContext DataContext { get; set; }

    public CreateDataContextIndication() : this(new DataContext()) { }

    public CreateDataContextIndication(DataContext context) => DataContext = context;
}

[XmlType("CreateDataPoolInd")]
[JsonObject("CreateDataPoolInd")]
public class CreateDataPoolIndication : KernelObjectIndicationPayload
{
    [PropertyOrder(11)]
    public DataPool DataPool { get; set; }

    public CreateDataPoolIndication() : this(new DataPool()) { }

    public CreateDataPoolIndication(DataPool pool) => DataPool = pool;
}

#endregion
