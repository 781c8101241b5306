namespace TwinCAT.UIFramework
{
    /// <summary>An editor of the host that shows one <see cref="IDocument"/>.</summary>
    public interface IDocumentEditor
    {
        IDocument Document { get; }

        bool IsDocumentOpen { get; }
    }
}
