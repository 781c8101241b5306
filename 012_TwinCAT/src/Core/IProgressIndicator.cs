namespace TwinCAT.Core
{
    /// <summary>
    /// Progress provider that can also be shown and hidden as an indicator.
    /// </summary>
    public interface IProgressIndicator : IProgressProvider, INonModalIndicator
    {
    }
}
