namespace TwinCAT.UIFramework
{
    /// <summary>A document the host's editors open.</summary>
    public interface IDocument
    {
        string DocumentName { get; }
    }
}
