namespace TwinCAT.Measurement.Engine
{
    /// <summary>How a data context samples its source.</summary>
    public enum DataSamplingType : uint
    {
        None = 0,
        Normalsampling = 1,
        Oversampling = 2,
        Downsampling = 3,
    }

    /// <summary>Whether a dynamic data area holds one symbol or an array.</summary>
    public enum DynamicDataAreaSymbolType
    {
        Single,
        Array,
    }

    /// <summary>Options of an input mapping.</summary>
    [Flags]
    public enum InputMappingFlags : uint
    {
        None = 0,
        /// <summary>The mapping runs in sync with its sources.</summary>
        SourceSync = 0x01,
        Debug = 0x02,
    }

    /// <summary>State of the engine.</summary>
    public enum EngineState
    {
        Invalid,
        Init,
        Running,
        ShutDown,
    }

    /// <summary>Reads a string value from the registry (or what stands for it on the platform).</summary>
    public delegate string GetRegistryStringValue(string path, string key, string defaultValue);

    /// <summary>Names the type guid (and type name) a class stands for.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class TypeGuidAttribute : Attribute
    {
        public TypeGuidAttribute(string guid, string typeName)
        {
            Guid = new Guid(guid);
            TypeName = typeName;
        }

        public Guid Guid { get; }

        public string TypeName { get; }
    }
}
