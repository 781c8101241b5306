namespace TwinCAT.Persistence
{
    using System;

    /// <summary>Kind of data a slot holds.</summary>
    public enum SlotType
    {
        Unknown = 0,
        Stream = 1,
        Xml = 2
    }

    /// <summary>Scope of a slot manager's data.</summary>
    public enum SlotManagerType
    {
        Project = 0,
        Application = 1,
        User = 2
    }

    public enum SlotManagerState
    {
        Closed = 0,
        Opened = 1
    }

    public enum SlotChangeReason
    {
        Added = 0,
        Removed = 1,
        Changed = 2
    }

    public delegate void SlotEventHandler(object sender, SlotEventArgs e);

    /// <summary>A store of named data slots, grouped by the plug-ins (containers) owning them.</summary>
    public interface ISlotManager
    {
        string ID { get; }

        SlotManagerType SlotManagerType { get; }

        bool IsOpen { get; }
    }

    public interface ISlotManagerEvents
    {
        event SlotManagerEventHandler Closing;
        event SlotManagerEventHandler Closed;
        event SlotManagerEventHandler Opened;
        event SlotManagerEventHandler Saving;
        event SlotManagerEventHandler Saved;
        event SlotEventHandler SlotChange;
    }

    /// <summary>The slot managers of the project, the application and the user.</summary>
    public interface IPersistenceManager
    {
        bool IsProjectOpen { get; }

        SlotManager Project { get; }

        SlotManager Application { get; }

        SlotManager User { get; }
    }
}
