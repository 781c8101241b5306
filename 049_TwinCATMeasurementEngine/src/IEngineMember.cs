namespace TwinCAT.Measurement.Engine
{
    /// <summary>A member of the engine.</summary>
    public interface IEngineMember
    {
        string Name { get; }

        bool Enabled { get; set; }

        string Status { get; }

        event EventHandler<MessageEventArgs> MessageEvent;

        event EventHandler<PropertyChangedArgs> PropertyChanged;
    }

    internal static class EngineMemberExtension
    {
        /// <summary>Throws if the member must not be removed now (members that do not check allow it).</summary>
        internal static void ValidateRemove(this IEngineMember member)
        {
            if (member is EngineMemberBase engineMember) engineMember.ValidateRemove();
        }
    }

    /// <summary>A member backed by an object of the runtime.</summary>
    public interface IEngineObject : IEngineMember
    {
        uint Id { get; }

        ObjectState State { get; }

        /// <summary>The runtime's info on the object (its state there); null while it is not created.</summary>
        ObjectInfo GetObjectInfo();
    }

    /// <summary>A member that holds other members.</summary>
    public interface IEngineContainer : IEngineMember
    {
        IEnumerable<IEngineMember> SubMember { get; }

        IEnumerable<IEngineMember> SubMemberRecursive { get; }

        event EventHandler<ContentChangedEventArgs> SubContentChanged;
    }

    /// <summary>A member with a value.</summary>
    public interface IEngineVariable : IEngineMember, ICategoryMember
    {
        object ReadValue();
    }

    /// <summary>A member with a category.</summary>
    public interface ICategoryMember
    {
        string Category { get; }
    }

    /// <summary>An object whose state its container drives.</summary>
    public interface IControlEngineObject
    {
        bool IsDynamicStatus { get; set; }

        void SetCaller(IEngineContainer caller);

        void SetSafeOp();

        void SetOp();

        void ResetSafeOp();

        void ResetPreOp();
    }

    /// <summary>Receives the messages and log lines of the engine.</summary>
    public interface ILogHandler
    {
        void OnMessage(MessageEventArgs e);

        void OnLog(LogEventArgs e);
    }

    /// <summary>A container of modules, stages and triggers (pipeline, stage).</summary>
    public interface IEngineObjectContainer : IEngineObject, IEngineContainer
    {
        IEnumerable<IModule> Modules { get; }

        IModule CreateModule(IModuleInfo moduleInfo, byte[] initData = null);

        IEnumerable<IStage> Stages { get; }

        IStage CreateStage(string name, long cycleTime = 0);

        IEnumerable<ITrigger> Triggers { get; }

        ITrigger CreateTrigger(TriggerFlags flags = TriggerFlags.None, TriggerType type = TriggerType.Intern, string customScript = null);
    }

    /// <summary>A payload of the engine that can be written as JSON or XML.</summary>
    public interface IEnginePayload : IPayloadContent
    {
    }
}
