namespace TwinCAT.SystemService.UI
{
    /// <summary>What the broadcast search dialog may do: search and change routes (<see cref="Full"/>), or only search (<see cref="None"/>).</summary>
    public enum BroadcastMode
    {
        None,
        Full
    }
}
