namespace TwinCAT.Persistence
{
    /// <summary>Where a persistent property is kept: for the user, or for the machine.</summary>
    public enum PropertyType
    {
        UserLevel,
        MachineLevel
    }

    /// <summary>
    /// The host's store of named properties that outlive the session (dialog settings); the host registers it in the
    /// service container, and views go without it where it is not registered.
    /// </summary>
    public interface IPersistentPropertyService
    {
        bool TryGetValue(PropertyType type, string name, out string value);

        void SetProperty(PropertyType type, string name, string value);
    }
}
