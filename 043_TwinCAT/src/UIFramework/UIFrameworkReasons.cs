namespace TwinCAT.UIFramework
{
    /// <summary>What happened to a document.</summary>
    public enum DocumentChangedReason
    {
        Opened,
        Closed,
        Activated,
        Changed
    }

    /// <summary>How the set of documents changed.</summary>
    public enum DocumentsChangedEventReason
    {
        Added,
        Removed
    }

    /// <summary>How the set of editors changed.</summary>
    public enum EditorsChangedEventReason
    {
        Added,
        Removed
    }

    /// <summary>What happened to a view.</summary>
    public enum ViewChangedReason
    {
        Opened,
        Closed,
        Activated
    }

    /// <summary>How the set of control bars changed.</summary>
    public enum ControlBarsChangedReason
    {
        Added,
        Removed
    }
}
