/*
 * Runs a UDP endpoint that answers discovery requests from other hosts and passes on replies to
 * requests this process sent out. Connect records the machine's own Ethernet addresses and opens a
 * broadcast-enabled socket on the port the owning system service supplies. ReceiveAsync then
 * loops, keeping only datagrams that are long enough and carry a known magic cookie. Requests from
 * other hosts are answered through OnCreateRequestResponse, which checks credentials and may add,
 * delete or list routes through the system service. Responses either complete the one pending
 * exchange started by ReadWriteDiscoveryIndicationAsync, matched by invoke id, or are forwarded
 * once SetNotification has registered a handle.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ads.Native;
using TwinCAT.Ads.Server;
using TwinCAT.Ads.TcpRouter;
using TwinCAT.Router.Native;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.SystemService;

/// <summary>
/// Bound to one SystemServiceServer, which supplies the port, the server address, version data and
/// the route operations.
/// </summary>
internal class UdpDiscoveryServer
{
    #region Fields

    /// <summary>
    /// Null while disconnected; IsConnected and both send methods test it.
    /// </summary>
    UdpClient _udpClient;
    SystemServiceServer _systemService;

    /// <summary>
    /// Registered notification target; a zero handle stops incoming responses from being forwarded.
    /// </summary>
    uint _notificationHandle;
    AmsAddress _notificationAddress;
    /// <summary>
    /// Snapshot taken in Connect; requests whose sender is in this list get no reply.
    /// </summary>
    IList<IPAddress> _ownIPAddresses;

    /// <summary>
    /// Windows logon call used by CheckPassword to validate credentials carried in a request; its
    /// output is a token handle.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool LogonUser(
        string lpszUsername,
        string lpszDomain,
        string lpszPassword,
        int dwLogonType,
        int dwLogonProvider,
        out SafeAccessTokenHandle phToken);

    /// <summary>
    /// Logon provider and logon type values passed to LogonUser: default provider, interactive
    /// logon.
    /// </summary>
    const int LOGON32_PROVIDER_DEFAULT = 0;
    const int LOGON32_LOGON_INTERACTIVE = 2;

    const int UdpPortNumber = 48899;
    /// <summary>
    /// Datagrams whose cookie matches neither value are dropped; every response built here is
    /// stamped with MagicCookieHC.
    /// </summary>
    const uint MagicCookieHC = 1897162243u;
    const uint MagicCookieBC = 3728798359u;

    /// <summary>
    /// Cached route table for paged ReadRoutes requests; reloaded when a request asks for index 0
    /// or nothing is cached, so a client walking indexes 0, 1, 2 reads one snapshot.
    /// </summary>
    private AmsRegisterTpPortIn[] m_pRouteInfo;
    /// <summary>
    /// Invoke id of the pending read-write discovery; an incoming response with this id completes
    /// _readWriteBroadcastTcs.
    /// </summary>
    private int _invokeIdAdsWRDisco;
    private bool _updateOwnIpAddress;

    /// <summary>
    /// Non-null only while a read-write discovery waits; the continuation attached in
    /// ReadWriteDiscoveryIndicationAsync sets it back to null once the task completes.
    /// </summary>
    private TaskCompletionSource<ResultValue<UdpDiscoveryRequest>> _readWriteBroadcastTcs;

    #endregion Fields

    #region Handling

    /// <summary>
    /// A later call replaces the earlier target; the method returns true in every case.
    /// </summary>
    internal bool SetNotification(uint handle, AmsAddress address)
    {
        _notificationHandle = handle;
        _notificationAddress = address;
        return true;
    }

    /// <summary>
    /// The handle argument is not compared, so whatever target is registered gets cleared.
    /// </summary>
    internal bool ClearNotification(uint handle)
    {
        _notificationHandle = 0;
        _notificationAddress = null;
        return true;
    }

    #endregion Handling

    #region Construction

    /// <summary>
    /// The socket is not opened here; Connect must run before ReceiveAsync or either send method.
    /// </summary>
    internal UdpDiscoveryServer(SystemServiceServer x)
    {
        _systemService = x;
    }

    public bool IsConnected 
        => _udpClient != null;

    public void Connect()
    {
        // The address list is captured before the socket opens, so interfaces that come up later
        // are not in it.
        _ownIPAddresses = GetIPAddresses();

        // Binding fails with a SocketException if the port is taken; broadcast must be enabled
        // before datagrams can be sent to a broadcast address.
        _udpClient = new UdpClient(_systemService.UdpDiscoveryPort);
        _udpClient.EnableBroadcast = true;
    }

    public void Disconnect()
    {
        if (_udpClient != null)
        {
            // The receive loop has no other exit, so closing the socket is what ends ReceiveAsync,
            // with an exception from its pending receive.
            _udpClient.Close();
            _udpClient = null;
        }
    }
    #endregion Construction

    /// <summary>
    /// Receives discovery datagrams, answers requests and dispatches responses.
    /// </summary>
    /// <exception cref="ObjectDisposedException"></exception>
    /// <exception cref="InvalidOperationException"></exception>
    public async Task ReceiveAsync(CancellationToken cancel)
    {
        // Returns at once if Connect has not run, instead of failing on the null client.
        if (!IsConnected)
        {
            return;
        }
        // The token is only passed on to the notification callback, so it does not stop this loop.
        while (true)
        {
            // wait for datagram
            var udpResponse = await _udpClient.ReceiveAsync().ConfigureAwait(false);

            var remoteAddress = udpResponse.RemoteEndPoint;
            var isIPv6 = remoteAddress.AddressFamily == AddressFamily.InterNetworkV6;
            if (remoteAddress.AddressFamily == AddressFamily.InterNetworkV6 || remoteAddress.AddressFamily == AddressFamily.InterNetwork)
            {
                // A shorter datagram cannot hold the fixed header, so it is dropped before the
                // cookie is read.
                if (udpResponse.Buffer.Length >= UdpDiscoveryMarshaler.MarshalSizeWithoutTags)
                {
                    var magic = UdpDiscoveryMarshaler.GetMagicCookie(udpResponse.Buffer);
                    if (magic == MagicCookieHC || magic == MagicCookieBC)
                    {
                        UdpDiscoveryMarshaler.Unmarshal(udpResponse.Buffer.AsSpan(), out var request);
                        // The response flag tells a request to answer apart from a reply to one of
                        // this process's own requests.
                        if (!request.Response)
                        {
                            // Requests sent from this machine's own addresses get no answer.
                            if (!_ownIPAddresses.Contains(remoteAddress.Address))
                            {
                                var response = OnCreateRequestResponse(request);

                                // marshal
                                var txBuffer = new byte[UdpDiscoveryMarshaler.MarshalSize(response)];
                                UdpDiscoveryMarshaler.Marshal(response, txBuffer);

                                // send
                                _ = _udpClient.SendAsync(txBuffer, txBuffer.Length, remoteAddress);
                            }
                        }
                        else
                        {
                            var packet = udpResponse.Buffer;
                            var broadcast = new UdpDiscoveryRequest(remoteAddress.Address, (ushort)remoteAddress.Port, request);
                            // TrySetResult does nothing if the timeout has already completed the
                            // task, and a duplicate reply that arrives before the field is reset
                            // is ignored the same way.
                            if (_readWriteBroadcastTcs != null && request.InvokeId == _invokeIdAdsWRDisco)
                            {
                                if (_readWriteBroadcastTcs != null)
                                {
                                    _readWriteBroadcastTcs.TrySetResult(ResultValue<UdpDiscoveryRequest>.CreateSuccess(broadcast));
                                }
                            }
                            else if (_notificationHandle != 0)
                            {
                                if (_notificationAddress != null)
                                {
                                    await _systemService.OnFireDiscoveryNotificationAsync(broadcast, cancel).ConfigureAwait(false);
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// ServerInfo and ReadRoutes need no credentials. Other services need a user tag in the
    /// request: with none the check fails; off Windows, having the tag is enough.
    /// </summary>
    bool CheckPassword(UdpDiscoveryInfo disco, out string userName, out SecureString password)
    {
        userName = null;
        password = null;

        if (disco.ServiceId == UdpDiscoveryServiceID.ServerInfo ||
            disco.ServiceId == UdpDiscoveryServiceID.ReadRoutes)
        {
            return true;
        }

        bool found = disco.TryGetUserCredentials(out userName, out password);

        if (found)
        {
            // "PLC01\admin" gives domain PLC01 and user admin; plain "admin" gives user admin with
            // domain ".", which LogonUser reads as the local account database.
            var split = userName.Split('\\');
            var user = split.Length > 1 ? split[1] : split[0];
            var domain = split.Length > 1 ? split[0] : ".";

            if (System.Environment.OSVersion.Platform == PlatformID.Win32NT) // password only on windows possible
            {
                // The decrypted password exists only inside this callback; on Windows the check
                // then depends only on whether the returned token handle is valid.
                var logonToken = password.UseDecryptedSecureString((p) => {
                    SafeAccessTokenHandle safeAccessTokenHandle;
                    bool loggedOn = LogonUser(user, domain, p,
                        LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT,
                    out safeAccessTokenHandle);
                    return safeAccessTokenHandle;
                } );
                if (logonToken.IsInvalid)
                {
                    return false;
                }
                return true;
            }
            else
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The response copies the request's invoke id and service id, sets the response flag and names
    /// ServerAddress as sender. A refused ServerInfo gets no tags, refused route services get a
    /// DeviceInvalidAccess result tag, and unknown services get an empty tag list.
    /// </summary>
    UdpDiscoveryInfo OnCreateRequestResponse(UdpDiscoveryInfo discoRequest)
    {
        var bHouse = discoRequest.MagicCookie == MagicCookieHC;

        var isPasswordCorrect = CheckPassword(discoRequest, out var userName, out var password);

        // Identify
        var computerName = Dns.GetHostName();
        // The target identifier from the request is compared with the host name and with the
        // service fingerprint.
        var hvValue = discoRequest.GetTagValueString(UdpDiscoveryTagID.TargetIdentifier);
        var efValue = _systemService.Fingerprint;
        
        bool haveHashValue = false;
        
        if (null != hvValue)
        {
            if (computerName.Contains(hvValue))
            {
                // ok
                bHouse = true;
            }
            else if (hvValue.Length > 4 && null != efValue && efValue.Contains(hvValue))
            {
                // ok
                bHouse = true;
            }
            else if (hvValue.Length > 4 && haveHashValue)
            {
                // ok
                bHouse = true;
            }
        }

        // header
        var udpHeader = MagicCookieHC;

        var serviceId = discoRequest.ServiceId;
        int invokeId = discoRequest.InvokeId;
        var response = true;
        var outAddress = _systemService.ServerAddress;

        var tags = new List<UdpDiscoveryTag>();

        UdpDiscoveryInfo r;
        switch (discoRequest.ServiceId)
        {
            case UdpDiscoveryServiceID.ServerInfo:
                if (isPasswordCorrect)
                {
                    var computerNameTag = UdpDiscoveryTagFactory.CreateComputerName(computerName);
                    tags.Add(computerNameTag);

                    var osVersion = OSVersionInfo.GetCurrentOSVersion();
                    var osVersionTag = UdpDiscoveryTagFactory.CreateOsVersion(osVersion);

                    tags.Add(osVersionTag);
                    var tcVersionTag = UdpDiscoveryTagFactory.CreateTcVersion(_systemService.TcVersion);

                    tags.Add(tcVersionTag);
                    var fingerprintTag = UdpDiscoveryTagFactory.CreateFingerprint(_systemService.Fingerprint);

                    tags.Add(fingerprintTag);

                    var fqdnTag = UdpDiscoveryTagFactory.CreateFQDNName(GetFQDN());

                    tags.Add(fqdnTag);
                }
                else
                {
                    bHouse = false;
                }

                break;
            case UdpDiscoveryServiceID.AddRoute:
                if (isPasswordCorrect)
                {
                    // The route name, net id and computer name tags are required; if any of them
                    // is missing the reply carries InternalError. A missing max-fragment tag
                    // becomes 0.
                    var routeName = discoRequest.GetTagRouteNameValue();
                    var netId = discoRequest.GetTagNetIdValue();
                    var computerNameValue = discoRequest.GetTagComputerNameValue();
                    var tempValue = discoRequest.GetTagTemporaryValue();
                    var maxFragmentValue = discoRequest.GetTagMaxFragmentValue();
                    if ((null != routeName) && (null != netId) && (null != computerNameValue))
                    {
                        var addRouteRequestValue = new AdsSysAddRemoteRequest();
                        addRouteRequestValue.netId = netId;
                        addRouteRequestValue.nTransType = RouteProtocolType.TcpIp;
                        // Overwrite lets an existing route with the same entry be replaced;
                        // Temporary is added only when the request's tag is present and true.
                        addRouteRequestValue.dwFlags = AdsSysAddRemoteFlag.Overwrite;
                        if (tempValue.HasValue && tempValue.Value)
                        {
                            addRouteRequestValue.dwFlags |= AdsSysAddRemoteFlag.Temporary;
                        }
                        addRouteRequestValue.nTimeout = 0;
                        addRouteRequestValue.nMaxFragment = maxFragmentValue.GetValueOrDefault();
                        // Sizes come from StringMarshaler and include the terminating null, as the
                        // route request expects.
                        addRouteRequestValue.cbAddress = (uint)StringMarshaler.Default.MarshalSize(computerNameValue); // length + '\0'
                        addRouteRequestValue.cbName = (uint)StringMarshaler.Default.MarshalSize(routeName);    // length + '\0'

                        addRouteRequestValue.address = computerNameValue;
                        addRouteRequestValue.name = routeName;

                        var retValue = _systemService.AddRoute(addRouteRequestValue);

                        var resultTag = UdpDiscoveryTagFactory.CreateResult(retValue);
                        tags.Add(resultTag);
                    }
                    else
                    {
                        tags.Add(UdpDiscoveryTagFactory.CreateResult(AdsErrorCode.InternalError));
                    }
                }
                else
                {
                    tags.Add(UdpDiscoveryTagFactory.CreateResult(AdsErrorCode.DeviceInvalidAccess));
                }
                break;

            case UdpDiscoveryServiceID.DeleteRoute:
                if (isPasswordCorrect)
                {
                    // A missing temporary tag counts as false, so the route is deleted as a
                    // permanent one.
                    var netId = discoRequest?.GetTagNetIdValue();
                    var routeName = discoRequest?.GetTagRouteNameValue();
                    var temporaryRoute = discoRequest?.GetTagTemporaryValue();
                    if (netId != null && routeName != null)
                    {
                        var retValue = _systemService.DeleteRoute(routeName, netId, temporaryRoute.GetValueOrDefault());
                        var resultTag = UdpDiscoveryTagFactory.CreateResult(retValue);
                        tags.Add(resultTag);
                    }
                    else
                    {
                        tags.Add(UdpDiscoveryTagFactory.CreateResult(AdsErrorCode.InternalError));
                    }

                }
                else
                {
                    tags.Add(UdpDiscoveryTagFactory.CreateResult(AdsErrorCode.DeviceInvalidAccess));
                }
                break;

            case UdpDiscoveryServiceID.ReadRoutes:
                if (isPasswordCorrect)
                {
                    // With 3 routes cached, indexes 0 to 2 each return one route with NoError and
                    // index 3 returns DeviceNoMoreHandles, which marks the end of the list. A
                    // missing index compares false, so it also gives DeviceNoMoreHandles.
                    var routeIndex = discoRequest.GetTagRouteIndexValue();
                    if (null == m_pRouteInfo || routeIndex == 0)
                    {
                        m_pRouteInfo = _systemService.LoadRouteInfo();
                    }

                    if (null != m_pRouteInfo)
                    {
                        if (routeIndex < m_pRouteInfo.Length)
                        {
                            tags.Add(UdpDiscoveryTagFactory.CreateRouteInfo(m_pRouteInfo[routeIndex.Value]));
                            tags.Add(UdpDiscoveryTagFactory.CreateResult(AdsErrorCode.NoError));
                        }
                        else
                        {
                            tags.Add(UdpDiscoveryTagFactory.CreateResult(AdsErrorCode.DeviceNoMoreHandles));
                        }
                    }
                    else
                    {
                        // NoMemory is reported when the route loader returns null.
                        tags.Add(UdpDiscoveryTagFactory.CreateResult(AdsErrorCode.NoMemory));
                    }
                }
                else
                {
                    tags.Add(UdpDiscoveryTagFactory.CreateResult(AdsErrorCode.DeviceInvalidAccess));
                }
                break;
            default:
                break;
        }

        r = new UdpDiscoveryInfo(invokeId, serviceId, response, outAddress, tags, udpHeader);

        return r;

    }

    /// <summary>
    /// Host name and domain are joined with a dot, so an empty domain gives a name with a trailing
    /// dot, such as "plc01.".
    /// </summary>
    string GetFQDN()
    {
        var ipGlobalProperties = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
        return ipGlobalProperties.HostName + "." + ipGlobalProperties.DomainName;
    }

    /// <summary>
    /// Collects IPv4 and IPv6 unicast addresses, but only from Ethernet interfaces that are up, so
    /// loopback and wireless adapters are left out. The list returned is read-only.
    /// </summary>
    public static IList<IPAddress> GetIPAddresses()
    {
        var list = new List<IPAddress>();

        var networkInterfaceArray = NetworkInterface.GetAllNetworkInterfaces();
        var ipNetworkInterfaceArray = networkInterfaceArray.Where(i => i.Supports(NetworkInterfaceComponent.IPv4) 
                                                                    || i.Supports(NetworkInterfaceComponent.IPv6));

        foreach (var networkInterface in ipNetworkInterfaceArray.Where(i => i.OperationalStatus == OperationalStatus.Up))
        {
            if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
            {
                foreach (var unicastIPAddressInformation in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    list.Add(unicastIPAddressInformation.Address);
                }
            }
        }
        return list.AsReadOnly();
    }

    /// <summary>
    /// Sends one marshalled request to OutAddress and OutPort without waiting for replies, which
    /// reach the receive loop instead. Success means only that the send finished; a socket error is
    /// reported as DeviceAborted.
    /// </summary>
    public async Task<ResultWrite> DiscoverAsync(UdpDiscoveryRequest broadcast, CancellationToken cancel)
    {
        if (!IsConnected)
        {
            throw new ServerNotConnectedException();
        }
        var address = broadcast.OutAddress;
        var broadcastRequest = broadcast.Udp;
        // marshal
        var txBuffer = new byte[UdpDiscoveryMarshaler.MarshalSize(broadcastRequest)];
        var sendBuflen = UdpDiscoveryMarshaler.Marshal(broadcastRequest, txBuffer);
        try
        {
            var length = await _udpClient.SendAsync(txBuffer, sendBuflen, new IPEndPoint(address, broadcast.OutPort)).ConfigureAwait(false);
            return ResultWrite.CreateSuccess();
        }
        catch (SocketException ee)
        {
            return ResultWrite.CreateError(AdsErrorCode.DeviceAborted);
        }
    }

    /// <summary>
    /// Only one exchange may run at a time: a second call while one is pending returns DeviceBusy.
    /// The task completes with the first response carrying the same invoke id, or with
    /// DeviceAborted after 8000 ms.
    /// </summary>
    public Task<ResultValue<UdpDiscoveryRequest>> ReadWriteDiscoveryIndicationAsync(UdpDiscoveryRequest broadcast, CancellationToken cancel)
    {
        if (!IsConnected)
        {
            throw new ServerNotConnectedException();
        }
        Task<ResultValue<UdpDiscoveryRequest>> t;
        if (_readWriteBroadcastTcs == null)
        {
            _readWriteBroadcastTcs = new TaskCompletionSource<ResultValue<UdpDiscoveryRequest>>();
            // Clearing the field once the task completes, by either path, lets the next call start
            // a new exchange.
            _readWriteBroadcastTcs.Task
                .ContinueWith(t =>
                {
                    _readWriteBroadcastTcs = null;
                });

            // The invoke id is stored before sending, so a fast reply can already be matched.
            _invokeIdAdsWRDisco = broadcast.Udp.InvokeId;
            _updateOwnIpAddress = true;
            var broadcastRequest = broadcast.Udp;

            // marshal
            var txBuffer = new byte[UdpDiscoveryMarshaler.MarshalSize(broadcastRequest)];
            var sendBuflen = UdpDiscoveryMarshaler.Marshal(broadcastRequest, txBuffer);

            // send
            try
            {
                // The send is not awaited; only exceptions thrown while starting it reach the
                // catch below.
                _udpClient.SendAsync(txBuffer, sendBuflen, new IPEndPoint(broadcast.OutAddress, broadcast.OutPort));

                // ContinueWith runs whether the delay ends or is cancelled, so cancelling the
                // token completes a pending exchange early with DeviceAborted.
                _ = Task.Delay(8000, cancel)
                    .ContinueWith((t) =>
                    {
                        if (_readWriteBroadcastTcs != null)
                        {
                            _readWriteBroadcastTcs.TrySetResult(ResultValue<UdpDiscoveryRequest>.CreateError
                                (AdsErrorCode.DeviceAborted));
                        }
                    });
                t = _readWriteBroadcastTcs.Task;
            }
            catch (SocketException ee)
            {
                _readWriteBroadcastTcs = null;
                t = Task.FromResult(ResultValue<UdpDiscoveryRequest>.CreateError(AdsErrorCode.DeviceAborted));
            }
        }
        else // There is currently another request, return error
        {
            t = Task.FromResult(ResultValue<UdpDiscoveryRequest>.CreateError(AdsErrorCode.DeviceBusy));
        }
        return t;
    }
}
