using TwinCAT.Measurement.Server.Client.Serializer;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Configuration of a generator of a virtual source: name, the object it runs after, its task and sort priority.
    /// </summary>
    public class GeneratorConfig_Base
    {
        public GeneratorConfig_Base(string name, string dependencyObject, uint taskId, uint sortPriority)
        {
            Name = name;
            DependencyObject = dependencyObject;
            TaskId = taskId;
            SortPriority = sortPriority;
        }

        public string Name { get; }

        public string DependencyObject { get; }

        public uint TaskId { get; }

        public uint SortPriority { get; }
    }

    /// <summary>
    /// A generator that gives a constant value of a type.
    /// </summary>
    public class ConstGeneratorConfig : GeneratorConfig_Base
    {
        public ConstGeneratorConfig(string name, string dependencyObject, uint taskId, uint sortPriority, string typeName, byte[] value)
            : base(name, dependencyObject, taskId, sortPriority)
        {
            TypeName = typeName;
            Value = value ?? Array.Empty<byte>();
        }

        public string TypeName { get; }

        public byte[] Value { get; }
    }

    /// <summary>
    /// A generator object of the runtime that feeds an input of a virtual source.
    /// </summary>
    internal abstract class Generator_Base<T> : EngineMember<T> where T : MeasurementObjectContent
    {
        private protected Generator_Base(Environment env, GeneratorConfig_Base config) : base(env, config.Name)
        {
            Config = config;
        }

        internal GeneratorConfig_Base Config { get; }

        internal uint SortPriority
        {
            get => _SortPriority ?? Config.SortPriority;
            set
            {
                _SortPriority = value;
                if (Id != 0) Env.RuntimeClient.WriteObjectSortOrder(Id, value);
            }
        }

        private uint? _SortPriority;

        internal ModuleManagerHelper ModuleManagerHelper => Env.ModuleManagerHelper;


        /// <summary>The object info as JSON (empty without an object).</summary>
        internal string ReadObjectInfo()
            => GetObjectInfo() is ObjectInfo info ? SerializerFactory.Create(SerializerType.Json).SerializeToString(info, null) : string.Empty;
    }

    internal class MOC_ConstGenerator : MeasurementObjectContent<ConstValueGenerator>
    {
        internal MOC_ConstGenerator(ConstGeneratorConfig config) : base(config.TaskId)
        {
            Config = config;
            Title = config.Name;
        }

        internal ConstGeneratorConfig Config { get; }

        private protected override ConstValueGenerator BuildCreationPayload(Environment env) => new ConstValueGenerator
        {
            SortPriority = Config.SortPriority,
            TypeName = Config.TypeName,
            Value = Config.Value,
        };

        private protected override ObjectCreateResponse Instanciate(Environment env, ObjectState initialState)
        {
            var indication = new CreateConstValueGeneratorIndication(CreationPayload)
            {
                TaskId = Task,
                Name = Title,
                ObjectState = initialState.ToClientState(),
            };
            indication.SetDependsOn(new[] { Config.DependencyObject });
            return env.RuntimeClient.CreateConstValueGenerator(indication);
        }
    }

    /// <summary>
    /// A generator of a constant value; the object is created at once.
    /// </summary>
    internal class ConstGenerator : Generator_Base<MOC_ConstGenerator>
    {
        internal ConstGenerator(Environment env, ConstGeneratorConfig config) : base(env, config)
        {
            InitMOC(true);
        }

        private protected override MOC_ConstGenerator CreateMOC() => new MOC_ConstGenerator((ConstGeneratorConfig)Config);
    }
}
