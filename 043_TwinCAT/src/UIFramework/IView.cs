namespace TwinCAT.UIFramework
{
    /// <summary>A view of the host on a document.</summary>
    public interface IView
    {
    }
}
