/*
 * Removes a NAT route from a target system's static route configuration. The public constructors
 * record a route name or a net id; the static removeNatRouteAsync, which AddNatRouteCommand's undo
 * also calls, takes those values as plain arguments. It downloads the routes XML, searches only
 * routes whose NetId carries a RemoteNetId attribute, removes the first match and uploads the
 * edited document. OnExecuteAsync wraps that call with a reachability check, tracing and progress
 * completion.
 */
namespace TwinCAT.SystemService.Commands;

using global::System.IO;
using global::System.Text;
using global::System.Xml;
using global::System.Xml.Linq;
using global::System.Xml.XPath;
using TwinCAT;
using TwinCAT.Ads;
using TwinCAT.Core;

public class RemoveNatRouteCommand : SystemServiceCommand
{
    /// <summary>
    /// Set by the constructors; removeNatRouteAsync derives its own mode from the arguments it
    /// receives instead.
    /// </summary>
    private NatRemoveMode _mode = NatRemoveMode.None;
    protected IRoute dest;
    private AmsNetId _netId;
    private string _routeName;
    private TimeSpan _timeout = TimeSpan.MaxValue;

    /// <summary>
    /// Shared by both public constructors: it records the destination and mode and takes the
    /// timeout from the communication service.
    /// </summary>
    private RemoveNatRouteCommand(NatRemoveMode mode,
        IRoute destinationSystem,
        SystemServiceContext context) : base("RemoteNatRouteCommand", context)
    {
        _timeout = this.GetCommunicationService().CommunicationTimeout;

        this.dest = destinationSystem;
        _mode = mode;
    }

    public RemoveNatRouteCommand(string routeName,
        IRoute destinationSystem,
        SystemServiceContext context)
        : this(NatRemoveMode.RemoveByName, destinationSystem, context)
    {
        _routeName = routeName;
    }

    public RemoveNatRouteCommand(AmsNetId netId,
        IRoute destinationSystem,
        SystemServiceContext context)
        : this(NatRemoveMode.RemoveByNetId, destinationSystem, context)
    {
        _netId = netId;
    }

    public IRoute Destination
    {
        get { return this.dest; }
    }

    public TimeSpan Timeout
    {
        get { return this._timeout; }
        set { this._timeout = value; }
    }

    public AmsNetId NetId
    {
        get { return this._netId; }
    }

    public string RouteName
    {
        get { return this._routeName; }
    }

    /// <summary>
    /// Passes both the name and the net id; only the one set by the chosen constructor is non-null.
    /// </summary>
    protected override async Task<bool> OnExecuteAsync(IProgressProvider? progress, CancellationToken cancel = default)
    {
        try
        {
            if (!systemService.IsReachable(dest))
            {
                throw new TargetNotConnectedException(dest.NetId);
            }

            try
            {
                SystemServiceModule.Trace.TraceInformation(Description);

                await removeNatRouteAsync(dest, this._routeName, _netId, cancel, this.Context).ConfigureAwait(false); // Preserve thread context
                SetSucceeded();
            }
            catch (Exception ex)
            {
                SystemServiceModule.Trace.TraceError(ex);
                throw;
            }
        }
        finally
        {
            if (progress != null)
            {
                progress.ProgressPercentage = 100;
            }
        }

        return IsSucceeded;
    }

    /// <summary>
    /// Static and free of instance state, so it can run for any destination and context. Any failed
    /// download or upload throws through ThrowOnError.
    /// </summary>
    internal static async Task removeNatRouteAsync(IRoute destination,
        string routeName,
        AmsNetId netId,
        CancellationToken cancel,
        SystemServiceContext context)
    {
        // 1. Download Xml config
        var downloadCommand = new DownloadStaticRoutesCommand(destination.NetId, context);
        CommandResult result = await downloadCommand.ExecuteAsync(cancel).ConfigureAwait(false); // Preserve thread context
        downloadCommand.ThrowOnError();
        int transferred = downloadCommand.TransferredBytes;

        // 2. Find NAT Route
        NatRemoveMode mode = NatRemoveMode.None;
        // The net id is checked first, so it wins when both keys are given. With neither key,
        // NotSupportedException is thrown, but only after the download has already run.
        if (netId != null && !netId.IsEmpty)
        {
            mode = NatRemoveMode.RemoveByNetId;
        }
        else if (!string.IsNullOrEmpty(routeName))
        {
            mode = NatRemoveMode.RemoveByName;
        }
        else
        {
            throw new NotSupportedException();
        }

        if (result.Succeeded())
        {
            // 3. Remove routes
            var doc = downloadCommand.Result;
            var connectionsElem = doc.XPathSelectElement("TcConfig/RemoteConnections");
            if (connectionsElem == null)
            {
                throw new ErrorException("Invalid XML Document. Cannot remove NAT Route!");
            }

            // Only elements whose NetId has a RemoteNetId attribute, that is NAT routes, are
            // searched; plain routes with the same name are left alone.
            var routes = connectionsElem.XPathSelectElements("Route/NetId[@RemoteNetId]/..");
            var rr = new List<XElement>(routes);

            XElement? foundElem = null;

            foreach (var route in routes)
            {
                switch (mode)
                {
                    case NatRemoveMode.RemoveByName:
                        // The "//.." step returns the Route element that owns the matched Name, so
                        // removing foundElem deletes the whole route.
                        foundElem = route.XPathSelectElement("Name[text()='" + routeName.ToString() + "']//..");
                        break;

                    case NatRemoveMode.RemoveByNetId:
                        foundElem = route.XPathSelectElement("NetId[text()='" + netId.ToString() + "']/..");
                        break;
                }
                if (foundElem != null)
                {
                    break;
                }
            }

            // Only the first matching route is removed; any later route with the same key stays in
            // the document.
            if (foundElem == null)
            {
                throw new ErrorException("Route not found. Cannot remove.");
            }

            // remove route
            foundElem.Remove();

            // 4. Upload changed Xml config
            using (var ms = new MemoryStream())
            {
                // This upload writes the document after the route has been removed from it.
                var writer = new XmlTextWriter(ms, Encoding.UTF8);
                writer.Formatting = System.Xml.Formatting.Indented;
                doc.WriteTo(writer);
                writer.Flush();

                var uploadCommand = new UploadStaticRoutesCommand(destination.NetId, ms, context);
                result = await uploadCommand.ExecuteAsync(cancel).ConfigureAwait(false); // Preserve thread context
                uploadCommand.ThrowOnError();
            }
        }
    }

    /// <summary>
    /// None is the value before a mode is chosen; removeNatRouteAsync throws NotSupportedException
    /// instead of running with it.
    /// </summary>
    private enum NatRemoveMode : int
    {
        None = 0,
        RemoveByName,
        RemoveByNetId,
    }
}
