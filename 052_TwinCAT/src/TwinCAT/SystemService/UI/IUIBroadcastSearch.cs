namespace TwinCAT.Management
{
    /// <summary>The broadcast search dialog of a plug-in, as the host asks for it.</summary>
    public interface IUIBroadcastSearch
    {
    }
}
