namespace TwinCAT.SystemService.Commands
{
    using TwinCAT.Core;

    /// <summary>
    /// Opens the remote desktop of a route target: starts the Windows remote desktop client (mstsc) on the target's address
    /// (its host name where it has one, else its address as registered). Where that client is not installed, the start fails
    /// with the command's error.
    /// </summary>
    public class OpenRemoteDesktopCommand : StartProcessCommand
    {
        public OpenRemoteDesktopCommand(RouteTarget target, SystemServiceContext context)
            : base("mstsc.exe", "/v:" + (target.IsHostNameSpecified ? target.HostName : target.Address), context)
        {
        }
    }
}
