/*
 * Turns an existing plain route on a target system into a NAT route. Each constructor picks the
 * lookup key, either route name or net id, and leaves the other null. OnExecuteAsync checks
 * reachability, then registerNatRouteAsync downloads the routes XML. It finds the first route
 * without a RemoteNetId attribute that matches the key, moves its NetId text into a new
 * RemoteNetId attribute, writes the NAT net id as the new text, and uploads the document. Progress
 * is split 45/10/45 across download, edit and upload.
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

public class RegisterNatRouteCommand : SystemServiceCommand
{
    private AmsNetId _natNetId;
    protected IRoute dest;
    private AmsNetId _netId;
    private string _routeName;
    private TimeSpan _timeout = TimeSpan.MaxValue;

    /// <summary>
    /// Looks the route up by name; NetId stays null, so registerNatRouteAsync uses only the name.
    /// Neither constructor checks its arguments.
    /// </summary>
    public RegisterNatRouteCommand(string routeName,
        AmsNetId natNetId,
        IRoute destinationSystem,
        SystemServiceContext context)
        : base("RegisterNatRouteCommand", context)
    {
        // Replaces the field's MaxValue initializer with the communication service's timeout at
        // construction.
        _timeout = this.GetCommunicationService().CommunicationTimeout;

        this.dest = destinationSystem;
        this._routeName = routeName;
        this._netId = null;
        this._natNetId = natNetId;
    }

    /// <summary>
    /// Looks the route up by net id; RouteName stays null, so the net id branch in
    /// registerNatRouteAsync is taken.
    /// </summary>
    public RegisterNatRouteCommand(AmsNetId netId,
        AmsNetId natId,
        IRoute destinationSystem,
        SystemServiceContext context)
        : base("RegisterNatRouteCommand", context)
    {

        _timeout = this.GetCommunicationService().CommunicationTimeout;

        this.dest = destinationSystem;
        this._netId = netId;
        this._routeName = null;
        this._natNetId = natId;
    }

    public AmsNetId NatNetId
    {
        get { return this._natNetId; }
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
    /// SetSucceeded follows registerNatRouteAsync directly, so it is reached whenever that method
    /// returns without throwing.
    /// </summary>
    protected override async Task<bool> OnExecuteAsync(IProgressProvider? progress, CancellationToken cancel = default)
    {
        try
        {
            if (!systemService.IsReachable(dest.NetId))
            {
                throw new TargetNotConnectedException(dest.NetId);
            }

            try
            {
                SystemServiceModule.Trace.TraceInformation(Description);
                await registerNatRouteAsync(dest, this._routeName, _netId, _natNetId, Context, progress, cancel).ConfigureAwait(false); // Preserve thread context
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
    /// When ThrowOnError passes but result.Succeeded() is false, nothing is edited or uploaded and
    /// the method returns normally.
    /// </summary>
    private async Task registerNatRouteAsync(IRoute destination,
        string routeName,
        AmsNetId netId,
        AmsNetId natNetId,
        SystemServiceContext context,
        IProgressProvider? progress,
        CancellationToken cancel = default)
    {
        // 1. Download Xml config
        var downloadCommand = new DownloadStaticRoutesCommand(destination.NetId, context);
        // Download gets 45 %, the edit 10 % and the upload 45 %, which together add up to the
        // parent's 100 %.
        CommandResult result = await downloadCommand.ExecuteAsync(progress?.GetSubProgress(45), cancel).ConfigureAwait(false); // Preserve thread context
        downloadCommand.ThrowOnError();
        int transferred = downloadCommand.TransferredBytes;
        if (result.Succeeded())
        {
            // 3. Changed routes
            IProgressProvider? subProgress = progress?.GetSubProgress(10);

            var doc = downloadCommand.Result;
            var connectionsElem = doc.XPathSelectElement("TcConfig/RemoteConnections");
            if (connectionsElem == null)
            {
                throw new ErrorException("Invalid XML Document. Cannot register NAT Route!");
            }

            // Only routes whose NetId has no RemoteNetId attribute are candidates, so a route that
            // is already a NAT route is never picked again.
            IEnumerable<XElement> routes = connectionsElem.XPathSelectElements("Route/NetId[not(@RemoteNetId)]/..");
            var rr = new List<XElement>(routes); // Double Enumeration!

            XElement? foundElem = null;

            // A route name takes precedence over the net id; when both are null, foundElem stays
            // null and the "Route not found" error is thrown.
            foreach (var route in routes)
            {
                if (routeName != null)
                {
                    // The trailing "//.." climbs from the matched Name to its Route, so foundElem
                    // is the whole Route element, as in the NetId branch.
                    foundElem = route.XPathSelectElement("Name[text()='" + routeName.ToString() + "']//..");
                }
                else if (netId != null)
                {
                    foundElem = route.XPathSelectElement("NetId[text()='" + netId.ToString() + "']/..");
                }
                if (foundElem != null)
                {
                    break;
                }
            }

            if (foundElem == null)
            {
                throw new ErrorException("Route not found. Cannot register AmsNAT.");
            }

            string rName = foundElem.Element("Name").Value;
            var nId = foundElem.Element("NetId");
            string strNetId = nId.Value;
            // Example: <NetId>5.1.2.3.1.1</NetId> with NAT id 10.0.0.1.1.1 becomes <NetId
            // RemoteNetId="5.1.2.3.1.1">10.0.0.1.1.1</NetId>.
            var attrib = new XAttribute("RemoteNetId", strNetId);
            nId.Add(attrib);

            // Set value
            nId.Value = natNetId.ToString();

            if (subProgress != null)
            {
                subProgress.SetProgress(100, "Nat Route '" + rName + "' created!.");
            }

            // 4. Upload changed Xml config
            using (var ms = new MemoryStream())
            {
                // The document is serialized as indented UTF-8 and flushed before the stream is
                // handed to UploadStaticRoutesCommand.
                var writer = new XmlTextWriter(ms, Encoding.UTF8);
                writer.Formatting = System.Xml.Formatting.Indented;
                doc.WriteTo(writer);
                writer.Flush();

                var uploadCommand = new UploadStaticRoutesCommand(destination.NetId, ms, context);
                await uploadCommand.ExecuteAsync(progress?.GetSubProgress(45), cancel).ConfigureAwait(false); // Preserve thread context
                uploadCommand.ThrowOnError();
            }
        }
    }
}
