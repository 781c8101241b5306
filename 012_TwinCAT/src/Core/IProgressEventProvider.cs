namespace TwinCAT.Core
{
    /// <summary>
    /// Progress indicator that raises events for progress and status changes.
    /// </summary>
    public interface IProgressEventProvider : IProgressIndicator, IProgressEvents
    {
    }
}
