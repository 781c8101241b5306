/*
 * Pings a route target either over ADS (AdsPing) or with an ICMP echo through
 * System.Net.NetworkInformation.Ping, then records the round-trip latency and builds a localized
 * result message. The constructors resolve the target route and its NetId, reject UDP strategies
 * for gateway routes, and take the default timeout from the communication service's
 * SingleDiscoveryDuration. OnExecuteAsync picks the ADS or network path from the strategy and
 * writes _resultLatency, which ResultMessage and the PingResult snapshot read afterwards.
 * PingResult is rebuilt at construction, when processing starts and when it finishes, so Result
 * reflects the latest state. AmsPort and Timeout are read when the ping is sent, so they must be
 * set before execution.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT;
using TwinCAT.Ads;
using TwinCAT.Core;
using TwinCAT.SystemService.Properties;

namespace TwinCAT.SystemService.Commands;

using PingStrategy = TwinCAT.PingStrategy;

public class PingCommand : SystemServiceCommand, IDisposable
{
    /// <summary>
    /// Both arguments must be non-null. A GatewayRoute target combined with a UDP strategy raises
    /// ErrorException before the route, method or timeout are stored. PingResult.Create is called
    /// only after target, NetId, method and timeout are assigned.
    /// </summary>
    public PingCommand(AmsNetId source, IRoute target, PingStrategy method, SystemServiceContext context) : base("PingCommand", context)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }
        if (target == null)
        {
            throw new ArgumentNullException(nameof(target));
        }
        this._source = source;
        GatewayRoute gatewayRoute = target as GatewayRoute;
        if (method.IsUDP() && gatewayRoute != null)
        {
            throw new ErrorException(string.Format(CultureInfo.CurrentCulture, Resources.PingCommand_SubRoute_Error, gatewayRoute.ToString("g", null)));
        }
        this._routeTarget = target;
        this._targetNetId = target.NetId;
        this._method = method;
        // This default can be replaced through Timeout before the command runs.
        this._timeout = this.GetCommunicationService().SingleDiscoveryDuration;
        this._result = PingResult.Create(this);
    }

    /// <summary>
    /// A configured route is always pinged over ADS from the local system.
    /// </summary>
    public PingCommand(ConfiguredRoute target, SystemServiceContext context) : this(AmsNetId.Local, target, PingStrategy.ADS, context)
    {
    }

    /// <summary>Pings <paramref name="target"/> from the local system.</summary>
    public PingCommand(IRoute target, PingStrategy method, SystemServiceContext context) : this(AmsNetId.Local, target, method, context)
    {
    }

    /// <summary>
    /// Resolves the route from the NetId with LookupTarget. An unknown NetId throws
    /// TargetNotFoundException, and the gateway/UDP check then runs on the resolved route.
    /// </summary>
    public PingCommand(AmsNetId source, AmsNetId target, PingStrategy method, SystemServiceContext context) : base("PingCommand", context)
    {
        this._source = source;
        this._targetNetId = target;
        this._method = method;
        RouteTarget routeTarget = base.Context.SystemService.LookupTarget(target);
        if (routeTarget == null)
        {
            throw new TargetNotFoundException(target);
        }
        this._routeTarget = routeTarget;
        GatewayRoute gatewayRoute = this._routeTarget as GatewayRoute;
        if (method.IsUDP() && gatewayRoute != null)
        {
            throw new ErrorException(string.Format(CultureInfo.CurrentCulture, Resources.PingCommand_SubRoute_Error, gatewayRoute.ToString("g", null)));
        }
        this._method = method;
        this._timeout = this.GetCommunicationService().SingleDiscoveryDuration;
        this._result = PingResult.Create(this);
    }

    public IRoute Target
    {
        get
        {
            return this._routeTarget;
        }
    }

    public AmsNetId TargetNetId
    {
        get
        {
            return this._targetNetId;
        }
    }

    public PingStrategy Method
    {
        get
        {
            return this._method;
        }
    }

    /// <summary>
    /// Defaults to 10000. It forms the AmsAddress for the ADS ping, and ResultMessage shows only
    /// the NetId when the port is still 10000.
    /// </summary>
    public int AmsPort
    {
        get
        {
            return this._amsPort;
        }
        set
        {
            this._amsPort = value;
        }
    }

    /// <summary>
    /// The network path truncates this to whole milliseconds, so 1.5 s becomes 1500. The ADS path
    /// passes it to AdsPing and also uses it for the linked cancellation token. Failure messages
    /// report it as the time.
    /// </summary>
    public TimeSpan Timeout
    {
        get
        {
            return this._timeout;
        }
        set
        {
            this._timeout = value;
        }
    }

    public PingResult Result
    {
        get
        {
            return this._result;
        }
    }

    /// <summary>
    /// Holds TimeSpan.MaxValue until a successful reply or a PingCompleted event stores a
    /// round-trip time.
    /// </summary>
    internal TimeSpan ResultLatency
    {
        get
        {
            return this._resultLatency;
        }
    }

    /// <summary>
    /// On Succeeded the message reports the latency. On Failed it reports the timeout and appends
    /// the exception message. Any other processing result gives an empty string. The format
    /// placeholders are filled with the route name, the address text and the milliseconds, in that
    /// order.
    /// </summary>
    internal string ResultMessage
    {
        get
        {
            string format = string.Empty;
            string name = this._routeTarget.Name;
            string address = string.Empty;
            TimeSpan timeSpan = TimeSpan.MinValue;
            if (base.ProcessingResult == CommandResult.Succeeded)
            {
                timeSpan = this._resultLatency;
                PingStrategy method = this.Method;
                // ADS and ADS_CMD use the ADS format with the NetId or full AmsAddress. PING_HOST
                // uses the host name, PING_IP the first IP address (or an empty string), and
                // PING_NETID the Address string. Any other strategy throws
                // NotImplementedException. The IRouteAddressed casts throw InvalidCastException
                // for routes that lack that interface.
                if (method != PingStrategy.ADS && method != PingStrategy.ADS_CMD)
                {
                    if (method != PingStrategy.PING_HOST)
                    {
                        if (method != PingStrategy.PING_IP)
                        {
                            if (method != PingStrategy.PING_NETID)
                            {
                                throw new NotImplementedException();
                            }
                            format = Resources.PingCommand_Ping_Succeeded;
                            address = ((IRouteAddressed)this._routeTarget).Address;
                        }
                        else
                        {
                            format = Resources.PingCommand_Ping_Succeeded;
                            IRouteAddressed routeAddressed = (IRouteAddressed)this._routeTarget;
                            if (routeAddressed.IPAddresses != null && routeAddressed.IPAddresses.Length != 0)
                            {
                                address = routeAddressed.IPAddresses[0].ToString();
                            }
                            else
                            {
                                address = string.Empty;
                            }
                        }
                    }
                    else
                    {
                        format = Resources.PingCommand_Ping_Succeeded;
                        address = ((IRouteAddressed)this._routeTarget).HostName;
                    }
                }
                else
                {
                    format = Resources.PingCommand_AdsPing_Succeeded;
                    // For example, with port 10000 the address text is only the NetId. With port
                    // 851 it is the AmsAddress built from NetId and port.
                    if (this._amsPort == 10000)
                    {
                        address = this._targetNetId.ToString();
                    }
                    else
                    {
                        address = new AmsAddress(this._targetNetId, this._amsPort).ToString();
                    }
                }
                // TotalMilliseconds.ToString() without arguments formats the double with the
                // current culture.
                return string.Format(CultureInfo.CurrentCulture, format, name, address, timeSpan.TotalMilliseconds.ToString());
            }
            // Only Succeeded and Failed produce text.
            if (base.ProcessingResult != CommandResult.Failed)
            {
                return string.Empty;
            }
            timeSpan = this._timeout;
            PingStrategy method2 = this.Method;
            if (method2 != PingStrategy.ADS && method2 != PingStrategy.ADS_CMD)
            {
                if (method2 != PingStrategy.PING_HOST)
                {
                    if (method2 != PingStrategy.PING_IP)
                    {
                        if (method2 != PingStrategy.PING_NETID)
                        {
                            throw new NotImplementedException();
                        }
                        format = Resources.PingCommand_Ping_Failed;
                        address = ((IRouteAddressed)this._routeTarget).Address;
                    }
                    else
                    {
                        IRouteAddressed routeAddressed2 = (IRouteAddressed)this._routeTarget;
                        format = Resources.PingCommand_Ping_Failed;
                        // If the route has no IP addresses, address stays empty and the message is
                        // still produced.
                        if (routeAddressed2 != null && routeAddressed2.IPAddresses != null && routeAddressed2.IPAddresses.GetLength(0) > 0)
                        {
                            address = routeAddressed2.IPAddresses[0].ToString();
                        }
                    }
                }
                else
                {
                    IRouteAddressed routeAddressed3 = (IRouteAddressed)this._routeTarget;
                    format = Resources.PingCommand_Ping_Failed;
                    address = routeAddressed3.HostName;
                }
            }
            else
            {
                format = Resources.PingCommand_AdsPing_Failed;
                if (this._amsPort == 10000)
                {
                    address = this._targetNetId.ToString();
                }
                else
                {
                    address = new AmsAddress(this._targetNetId, this._amsPort).ToString();
                }
            }
            string text = string.Format(CultureInfo.CurrentCulture, format, name, address, timeSpan.TotalMilliseconds.ToString());
            // The exception, when present, is appended after a single space.
            if (base.Exception != null)
            {
                text = text + " " + base.Exception.Message;
            }
            return text;
        }
    }

    protected override void OnProcessingStarted(CommandAction action, IProgressProvider progress)
    {
        // Rebuilds the snapshot before execution so an earlier run's result is not carried into
        // this one.
        this._result = PingResult.Create(this);
        base.OnProcessingStarted(action, progress);
    }

    /// <summary>
    /// On the ADS path a non-success status is recorded with SetError and the method returns false.
    /// On the network path a non-success status throws ErrorException, so the failure reaches the
    /// base command as an exception. The IRouteNICAddress cast throws InvalidCastException for
    /// routes that lack that interface.
    /// </summary>
    protected override async Task<bool> OnExecuteAsync(IProgressProvider progress, CancellationToken cancel)
    {
        if (this._method.IsAds())
        {
            AdsPingReply adsPingReply = await this.SendAdsPingAsync(this._source, this._targetNetId, this._amsPort, this._method, progress, cancel).ConfigureAwait(false);
            if (adsPingReply.Status == AdsPingStatus.Success)
            {
                // The reply latency overwrites any value already set by the PingCompleted handler.
                this._resultLatency = adsPingReply.RoundtripTime;
                base.WriteProgress(string.Format(CultureInfo.CurrentCulture, Resources.PingCommand_Suceeded_Text, this._routeTarget.ToString(), adsPingReply.RoundtripTime), progress);
                this.SetSucceeded(true);
            }
            else
            {
                string text = string.Format(CultureInfo.CurrentCulture, Resources.PingCommand_Failed_Text, this._routeTarget.Name, adsPingReply.Status);
                base.WriteProgress(text, progress);
                Exception exception = new ErrorException(text);
                base.SetError(exception);
            }
        }
        else
        {
            PingReply pingReply = await this.SendUDPPingAsync((IRouteNICAddress)this._routeTarget, this._method, progress, cancel).ConfigureAwait(false);
            if (pingReply.Status == IPStatus.Success)
            {
                // PingReply.RoundtripTime is a millisecond count and is converted to a TimeSpan
                // here; 12 becomes 12 ms.
                this._resultLatency = TimeSpan.FromMilliseconds(pingReply.RoundtripTime);
                base.WriteProgress(string.Format(CultureInfo.CurrentCulture, Resources.PingCommand_Suceeded_Text, this._routeTarget.ToString(), pingReply.RoundtripTime), progress);
                this.SetSucceeded(true);
            }
            else
            {
                string text2 = string.Format(CultureInfo.CurrentCulture, Resources.PingCommand_Failed_Text, this._routeTarget.ToString(), pingReply.Status);
                base.WriteProgress(text2, progress);
                throw new ErrorException(text2);
            }
        }
        return base.IsSucceeded;
    }

    protected override void OnProcessingFinished(CommandAction action, IProgressProvider progress)
    {
        // The final snapshot is taken after the succeeded or error state has been set.
        this._result = PingResult.Create(this);
        base.OnProcessingFinished(action, progress);
    }

    /// <summary>
    /// Resolves the destination from the strategy. PING_IP uses the first configured IP address, or
    /// else the first DNS address of the host name. PING_HOST uses the host name, or else a reverse
    /// lookup of the first IP address, and throws ArgumentException when neither exists. PING_NETID
    /// needs a non-empty Address string. An ADS strategy throws ArgumentOutOfRangeException.
    /// </summary>
    private async Task<PingReply> SendUDPPingAsync(IRouteNICAddress target, PingStrategy method, IProgressProvider progress, CancellationToken cancel)
    {
        if (target == null)
        {
            throw new ArgumentNullException(nameof(target));
        }
        if (method.IsAds())
        {
            throw new ArgumentOutOfRangeException(nameof(method));
        }
        IPAddress ip = null;
        string hostString = null;
        if (method == PingStrategy.PING_IP)
        {
            if (target.IPAddresses == null || target.IPAddresses.GetLength(0) == 0)
            {
                IPHostEntry hostEntry = await Dns.GetHostEntryAsync(target.HostName).ConfigureAwait(false);
                ip = hostEntry.AddressList[0];
            }
            else
            {
                ip = target.IPAddresses[0];
            }
        }
        if (method == PingStrategy.PING_HOST)
        {
            if (string.IsNullOrEmpty(target.HostName))
            {
                if (target.IPAddresses == null || target.IPAddresses.Length == 0)
                {
                    throw new ArgumentException("target");
                }
                IPHostEntry hostEntry2 = await Dns.GetHostEntryAsync(target.IPAddresses[0]).ConfigureAwait(false);
                hostString = hostEntry2.HostName;
            }
            else
            {
                hostString = target.HostName;
            }
        }
        if (method == PingStrategy.PING_NETID && string.IsNullOrEmpty(target.Address))
        {
            throw new ArgumentException("Address string not specified!");
        }
        using (Ping pingSender = new Ping())
        {
            // The payload is 32 ASCII 'a' bytes. PingOptions sets a TTL of 64 and forbids
            // fragmentation.
            string str = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
            byte[] pingData = Encoding.ASCII.GetBytes(str);
            PingOptions pingOptions = new PingOptions(64, dontFragment: true);
            if (method == PingStrategy.PING_IP)
            {
                return await pingSender.SendPingAsync(ip, (int)this._timeout.TotalMilliseconds, pingData, pingOptions);
            }
            if (method == PingStrategy.PING_HOST)
            {
                return await pingSender.SendPingAsync(hostString, (int)this._timeout.TotalMilliseconds, pingData, pingOptions);
            }
            // Any strategy other than PING_IP or PING_HOST, which after the checks above is
            // PING_NETID, pings the Address string.
            return await pingSender.SendPingAsync(target.Address, (int)this._timeout.TotalMilliseconds, pingData, pingOptions);
        }
    }

    /// <summary>
    /// Resolves the destination in the same way as SendUDPPingAsync, but blocks on DNS and on
    /// Ping.Send and writes a progress line before sending.
    /// </summary>
    private PingReply SendUDPPingSync(IRouteNICAddress target, PingStrategy method, IProgressProvider progress)
    {
        if (target == null)
        {
            throw new ArgumentNullException(nameof(target));
        }
        if (method.IsAds())
        {
            throw new ArgumentOutOfRangeException(nameof(method));
        }
        IPAddress ip = null;
        string hostString = null;
        if (method == PingStrategy.PING_IP)
        {
            if (target.IPAddresses == null || target.IPAddresses.GetLength(0) == 0)
            {
                IPHostEntry hostEntry = Dns.GetHostEntry(target.HostName);
                ip = hostEntry.AddressList[0];
            }
            else
            {
                ip = target.IPAddresses[0];
            }
        }
        if (method == PingStrategy.PING_HOST)
        {
            if (string.IsNullOrEmpty(target.HostName))
            {
                if (target.IPAddresses == null || target.IPAddresses.Length == 0)
                {
                    throw new ArgumentException("target");
                }
                IPHostEntry hostEntry2 = Dns.GetHostEntry(target.IPAddresses[0]);
                hostString = hostEntry2.HostName;
            }
            else
            {
                hostString = target.HostName;
            }
        }
        if (method == PingStrategy.PING_NETID && string.IsNullOrEmpty(target.Address))
        {
            throw new ArgumentException("Address string not specified!");
        }
        PingReply result;
        using (Ping ping = new Ping())
        {
            string str = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
            byte[] buffer = Encoding.ASCII.GetBytes(str);
            PingOptions options = new PingOptions(64, dontFragment: true);
            // A local target NetId replaces the resolved address with the loopback address. Only
            // the PING_IP branch uses ip, so the other strategies are unaffected.
            if (target.NetId == AmsNetId.Local)
            {
                ip = IPAddress.Loopback;
            }
            string address = target.Address;
            base.WriteProgress(string.Format(CultureInfo.CurrentCulture, "Sending ping to '{0}'.", target.ToString()), progress);
            if (method == PingStrategy.PING_IP)
            {
                result = ping.Send(ip, (int)this._timeout.TotalMilliseconds, buffer, options);
            }
            else if (method == PingStrategy.PING_HOST)
            {
                result = ping.Send(hostString, (int)this._timeout.TotalMilliseconds, buffer, options);
            }
            else
            {
                result = ping.Send(address, (int)this._timeout.TotalMilliseconds, buffer, options);
            }
        }
        return result;
    }

    /// <summary>
    /// An unreachable target throws TargetNotRegisteredException before anything is sent. The
    /// progress text prefers the resolved route's description and falls back to the raw NetId.
    /// </summary>
    private AdsPingReply SendAdsPingSync(AmsNetId source, AmsNetId target, int amsPort, PingStrategy method, IProgressProvider progress)
    {
        if (!this.systemService.IsReachable(target))
        {
            throw new TargetNotRegisteredException(target);
        }
        RouteTarget routeTarget = this.systemService.LookupTarget(target);
        if (routeTarget != null)
        {
            base.WriteProgress(string.Format(CultureInfo.CurrentCulture, "Sending ADS Ping to '{0}'.", routeTarget.ToString()), progress);
        }
        else
        {
            base.WriteProgress(string.Format(CultureInfo.CurrentCulture, "Sending ADS Ping to '{0}'.", target.ToString()), progress);
        }
        AdsPing adsPing = new AdsPing(source);
        return adsPing.Send(new AmsAddress(target, amsPort), method, this._timeout);
    }

    /// <summary>
    /// Checks reachability the same way, then sends from the source NetId to target:amsPort. The
    /// PingCompleted handler can store the latency as well. The caller's token is combined with
    /// _timeout through LinkTimeout, and that token source is disposed once SendAsync finishes.
    /// </summary>
    private async Task<AdsPingReply> SendAdsPingAsync(AmsNetId source, AmsNetId target, int amsPort, PingStrategy method, IProgressProvider progress, CancellationToken cancel)
    {
        if (!this.systemService.IsReachable(target))
        {
            throw new TargetNotRegisteredException(target);
        }
        AdsPingReply reply;
        AdsPing pinger = new AdsPing(source);
        pinger.PingCompleted += adsPing_PingCompleted;
        using (CancellationTokenSource timeoutSource = cancel.LinkTimeout(this._timeout))
        {
            reply = await pinger.SendAsync(new AmsAddress(target, amsPort), method, this._timeout, timeoutSource.Token).ConfigureAwait(false);
        }
        return reply;
    }

    /// <summary>
    /// Stores the latency from the completion event's reply into the field that ResultMessage and
    /// ResultLatency read.
    /// </summary>
    private void adsPing_PingCompleted(object sender, AdsPingCompletedEventArgs e)
    {
        this._resultLatency = e.Reply.RoundtripTime;
    }

    /// <summary>
    /// A public, writable array of AMS port numbers, starting with the 10000 default that _amsPort
    /// also uses.
    /// </summary>
    public static int[] MassPingPorts = new int[]
    {
        10000, 300, 301, 302, 303, 501, 801, 811, 821, 831,
        850, 851, 852, 853, 854, 855, 19200
    };
    private IRoute _routeTarget;
    private AmsNetId _targetNetId;
    private AmsNetId _source = AmsNetId.Local;
    private PingStrategy _method;
    private int _amsPort = 10000;
    private TimeSpan _timeout;
    private PingResult _result;
    /// <summary>
    /// TimeSpan.MaxValue marks that no latency has been measured yet.
    /// </summary>
    private TimeSpan _resultLatency = TimeSpan.MaxValue;
}
