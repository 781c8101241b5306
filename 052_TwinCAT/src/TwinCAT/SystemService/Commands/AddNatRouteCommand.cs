/*
 * Adds a NAT route to a target system's static route configuration by downloading it, editing it
 * and writing it back. OnExecuteAsync first checks that the destination is reachable.
 * addNatRouteAsync then fetches the routes XML with DownloadStaticRoutesCommand, createNatRoute
 * appends a new Route element under TcConfig/RemoteConnections, and uploadStaticRoutesAsync
 * serializes the edited document and sends it with UploadStaticRoutesCommand. The command counts
 * as succeeded only after the upload reports no error. OnUndoAsync hands the stored NetId to
 * RemoveNatRouteCommand's static removal routine, and the helpers at the end resolve host names,
 * interfaces and IP addresses through the IP resolver plug-in and an ADS read-write.
 */
namespace TwinCAT.SystemService.Commands;

using global::System;
using global::System.Buffers.Binary;
using global::System.Diagnostics.CodeAnalysis;
using global::System.IO;
using global::System.Net;
using global::System.Text;
using global::System.Xml;
using global::System.Xml.Linq;
using global::System.Xml.XPath;
using TwinCAT;
using TwinCAT.Ads;
using TwinCAT.Core;
using TwinCAT.Network;
using TwinCAT.PlugInFramework;

public class AddNatRouteCommand : SystemServiceCommand
{
    /// <summary>
    /// Target system whose route table is edited; every download, upload and reachability check
    /// goes to its NetId.
    /// </summary>
    protected IRoute dest;
    private string _name;
    private AmsNetId _netId;
    private AmsNetId _remoteNetId;
    private string _address;
    internal const string REMOTE_CONNECTIONS = "TcConfig/RemoteConnections";

    /// <summary>
    /// The initializer's MaxValue is always replaced in the constructor; getIPAddressAsync applies
    /// this value through AdsTimeoutSetter.
    /// </summary>
    private TimeSpan _communicationTimeout = TimeSpan.MaxValue;

    public AddNatRouteCommand(string name, AmsNetId netId, string address, AmsNetId remoteNetId, IRoute destinationSystem, SystemServiceContext context)
        : base("AddNatRouteCommand", context)
    {
        // Empty strings are rejected just like null ones, and both throw ArgumentNullException, so
        // an empty name or address never reaches the XPath lookups in createNatRoute.
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentNullException(nameof(name));
        }
        if (netId == null)
        {
            throw new ArgumentNullException(nameof(netId));
        }
        if (string.IsNullOrEmpty(address))
        {
            throw new ArgumentNullException(nameof(address));
        }
        if (remoteNetId == null)
        {
            throw new ArgumentNullException(nameof(remoteNetId));
        }
        if (destinationSystem is null)
        {
            throw new ArgumentNullException(nameof(destinationSystem));
        }

        // Copied once from the communication service at construction, so a later change there does
        // not reach this command unless Timeout is set.
        _communicationTimeout = this.GetCommunicationService().CommunicationTimeout;

        this.dest = destinationSystem;

        this._name = name;
        this._netId = netId;
        this._remoteNetId = remoteNetId;
        this._address = address;
    }

    public IRoute Destination
    {
        get { return this.dest; }
    }

    public string RouteName
    {
        get { return this._name; }
    }

    public AmsNetId NetId
    {
        get { return this._netId; }
    }

    public AmsNetId RemoteNetId
    {
        get { return this._remoteNetId; }
    }

    public TimeSpan Timeout
    {
        get { return this._communicationTimeout; }
        set { this._communicationTimeout = value; }
    }

    public string Address
    {
        get { return this._address; }
    }

    /// <summary>
    /// The finally block sets progress to 100 even when the work throws, and the return value is
    /// IsSucceeded, which only uploadStaticRoutesAsync sets.
    /// </summary>
    protected override async Task<bool> OnExecuteAsync(IProgressProvider? progress, CancellationToken cancel = default)
    {
        try
        {
            // Checked before any download, so an unreachable target fails at once; this throw sits
            // outside the inner try and is therefore not traced.
            if (!systemService.IsReachable(dest))
            {
                throw new TargetNotConnectedException(dest.NetId);
            }

            try
            {
                SystemServiceModule.Trace.TraceInformation(Description);
                await addNatRouteAsync(dest, _name, _netId, _address, _remoteNetId, cancel).ConfigureAwait(false); // Preserve thread context
            }
            catch (Exception ex)
            {
                // Every failure from the download, edit or upload is traced here and then rethrown
                // unchanged to the caller.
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
    /// ThrowOnError runs before Result is read, so a failed download never reaches createNatRoute.
    /// The download's CommandResult is passed on but is reassigned inside uploadStaticRoutesAsync.
    /// </summary>
    private async Task addNatRouteAsync(IRoute destination, string name, AmsNetId netId, string address, AmsNetId remoteNetId, CancellationToken cancel = default)
    {
        var downloadCommand = new DownloadStaticRoutesCommand(destination.NetId, this.Context);
        CommandResult result = await downloadCommand.ExecuteAsync(cancel).ConfigureAwait(false); // Preserve thread context
        downloadCommand.ThrowOnError();
        int transferred = downloadCommand.TransferredBytes;
        XDocument doc = downloadCommand.Result;

        // Argument order matters: this command's NetId fills createNatRoute's remoteNetId
        // parameter, which is written as the RemoteNetId attribute, and its RemoteNetId fills
        // natNetId, which is written as the NetId element text.
        createNatRoute(name, netId, address, remoteNetId, doc);

        await uploadStaticRoutesAsync(destination, doc, result, cancel).ConfigureAwait(false); // Preserve thread context
    }

    private async Task uploadStaticRoutesAsync(IRoute destination, XDocument doc, CommandResult result, CancellationToken cancel)
    {
        using (var ms = new MemoryStream())
        {
            // The writer is flushed before the stream goes to the upload command, so every
            // serialized byte is in the stream when the upload starts.
            var writer = new XmlTextWriter(ms, Encoding.UTF8);
            writer.Formatting = System.Xml.Formatting.Indented;

            doc.WriteTo(writer);
            writer.Flush();

            var uploadCommand = new UploadStaticRoutesCommand(destination.NetId, ms, this.Context);
            result = await uploadCommand.ExecuteAsync(cancel).ConfigureAwait(false); // Preserve thread context
            uploadCommand.ThrowOnError();

            // Reached only when ThrowOnError did not throw, so IsSucceeded becomes true only after
            // a successful upload.
            SetSucceeded();
        }
    }

    /// <summary>
    /// Works on the document in place. It rejects the add when any existing Route has the same
    /// Name, the same Address, a NetId text equal to remoteNetId, or a NetId with RemoteNetId
    /// attribute natNetId and text remoteNetId. Values are placed between single quotes in the
    /// XPath, so a name "PLC1" gives Route/Name[text()='PLC1'].
    /// </summary>
    private static void createNatRoute(string name,
        AmsNetId remoteNetId,
        string address,
        AmsNetId natNetId,
        XDocument doc)
    {
        // The path is evaluated from the document root; a document without this element is
        // rejected before anything is changed.
        var connectionsElem = doc.XPathSelectElement(REMOTE_CONNECTIONS);
        if (connectionsElem == null)
        {
            throw new ErrorException("Invalid Xml document!");
        }

        var routes = connectionsElem.XPathSelectElements("Route");
        var nameEx = connectionsElem.XPathSelectElement("Route/Name[text()='" + name + "']");
        var address1 = connectionsElem.XPathSelectElement("Route/Address[text()='" + address + "']");
        var nidEx = connectionsElem.XPathSelectElement($"Route/NetId[text()='{remoteNetId}']");
        var ex = connectionsElem.XPathSelectElement($"Route/NetId[@RemoteNetId='{natNetId.ToString()}' and text()='{remoteNetId.ToString()}']");

        if (nameEx != null || address1 != null || nidEx != null || ex != null)
        {
            throw new ErrorException($"A NAT Route 'Name:{name},Address:{address},NatNetId:{natNetId},RemoteNetId:{remoteNetId}' already exists. Cannot add!.");
        }

        // Builds <Route><Name>name</Name><Address>address</Address><NetId
        // RemoteNetId="remoteNetId">natNetId</NetId><Type>TCP_IP</Type></Route> and appends it as
        // the last child of RemoteConnections.
        var route = new XElement("Route");
        var nameElem = new XElement("Name", name);
        var addr = new XElement("Address", address.ToString());
        var netId = new XElement("NetId", new XAttribute("RemoteNetId", remoteNetId.ToString()), natNetId.ToString());
        var type = new XElement("Type", "TCP_IP");

        route.Add(nameElem, addr, netId, type);
        connectionsElem.Add(route);
    }

    /// <summary>
    /// Passes string.Empty as the name, so removeNatRouteAsync removes by net id whenever _netId is
    /// not empty. It then deletes the first route that has a RemoteNetId attribute and whose NetId
    /// text equals this command's NetId.
    /// </summary>
    protected override async Task<bool> OnUndoAsync(IProgressProvider? progress, CancellationToken cancel = default)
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
                await RemoveNatRouteCommand.removeNatRouteAsync(dest, string.Empty, _netId, cancel, this.Context).ConfigureAwait(false); // Preserve thread context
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
    /// Looked up from the plug-in framework on each access; nothing is cached in the command.
    /// </summary>
    private IIPResolverService NicResolver => SingletonPlugIn<IPResolverService>.GetInstanceOrThrow();

    protected bool resolveHostName(IRouteAddressed route, [NotNullWhen(true)] out string? hostName)
    {
        hostName = null;
        return NicResolver.ResolveHostName(route, out hostName);
    }

    /// <summary>
    /// On success, targetNic pairs the source address chosen by the resolver with the subnet mask
    /// of the best destination interface; on failure, both outputs stay null.
    /// </summary>
    protected bool resolveDestinationNic(AmsNetId exe, IRoute dest, IRouteAddressed route, [NotNullWhen(true)] out NICInfo bestDestNic, [NotNullWhen(true)] out NICInfo targetNic)
    {
        targetNic = null;
        bestDestNic = null;
        IPAddress sourceAddr = null;

        var success = NicResolver.ResolveBestInterface(dest.NetId, route, out bestDestNic, out sourceAddr);
        if (success)
        {
            targetNic = new NICInfo(sourceAddr, bestDestNic.Mask);
        }
        return success;
    }

    private async Task<IPAddress> getIPAddressAsync(AdsConnection client,
                                              string hostName,
                                              CancellationToken cancel = default)
    {
        // The host name is encoded with a terminating zero byte and sent as the write data; the
        // reply is expected to hold four bytes.
        var reqBytes = AdsEncoding.GetBytes(hostName, trailingZero: true);
        IPAddress address;
        try
        {
            ResultReadWriteBytes result;
            // The timeout applies only inside this using scope, so the custom value covers just
            // this one ReadWrite call.
            using (new AdsTimeoutSetter(client, _communicationTimeout))
            {
                result = await client.ReadWriteAsync(701u, 4u, 4, reqBytes, cancel).ConfigureAwait(false); // Preserve thread context
            }
            result.ThrowOnError();

            // A reply shorter than four bytes makes the decode throw, and that error is traced and
            // rethrown as well.
            address = getIPAddress(result.Data.Span);
        }
        catch (Exception err)
        {
            SystemServiceModule.Trace.TraceError("AddRouteCommand.getIPAddress()", err);
            throw;
        }
        return address;
    }

    /// <summary>
    /// BitConverter uses the machine's byte order, while the span overload always reads
    /// little-endian.
    /// </summary>
    private IPAddress getIPAddress(byte[] b) => new IPAddress(BitConverter.ToUInt32(b, 0));
    private IPAddress getIPAddress(ReadOnlySpan<byte> span) => new IPAddress(BinaryPrimitives.ReadUInt32LittleEndian(span));
}
