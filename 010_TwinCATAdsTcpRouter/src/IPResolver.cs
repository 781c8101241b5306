/*
 * Looks up this host's name and IPv4 addresses, either through DNS resolution of the host name or
 * by walking the network interfaces that are up and filtering their unicast addresses by address
 * family, mask and loopback. GetActiveIPs2 builds on GetActiveNetworkInterfaces, so it inherits
 * that method's Ethernet or Wi-Fi filter, while GetActiveIPs applies its own gateway test instead.
 * Nothing is cached, so every call queries the system again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TwinCAT.Ads.TcpRouter
{
    internal static class IPResolver
    {
        /// <summary>
        /// Gets this machines hostname
        /// </summary>
        /// <returns></returns>
        internal static string GetLocalHostName()
        {
            return Dns.GetHostName();
        }

        /// <summary>
        /// Gets this machines IPv4 addresses
        /// </summary>
        /// <returns></returns>
        internal static IEnumerable<IPAddress> GetLocalIPs()
        {
            string strHostName = Dns.GetHostName();
            IPHostEntry ipEntry = Dns.GetHostEntry(strHostName);
            // The DNS lookup has already run, but Where is lazy, so the IPv4 filter runs only when
            // the caller enumerates the result.
            return ipEntry.AddressList.Where(e => e.AddressFamily == AddressFamily.InterNetwork);
        }

        /// <summary>
        /// Gets this machines active IPv4 addresses
        /// </summary>
        /// <returns></returns>
        internal static IList<IPAddress> GetActiveIPs()
        {
            var addrList = new List<IPAddress>();
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus == OperationalStatus.Up)
                {
                    var ipProps = n.GetIPProperties();
                    // Only interfaces with at least one gateway contribute here, so an adapter
                    // that is up but has no gateway yields no addresses, unlike in GetActiveIPs2.
                    if( (ipProps.GatewayAddresses.Count > 0))
                    {
                        foreach(var info in ipProps.UnicastAddresses)
                        {
                            if (info.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                // A zero mask is compared by value, so such an address is skipped
                                // even though it is IPv4.
                                if (!info.IPv4Mask.Equals(IPAddress.Parse("0.0.0.0")))
                                {
                                    addrList.Add(info.Address);
                                }
                            }
                        }
                    }
                }
            }
            return addrList;
        }

        /// <summary>
        /// Gets this machines active network interfaces
        /// </summary>
        /// <returns></returns>
        internal static IList<NetworkInterface> GetActiveNetworkInterfaces()
        {
            var netIfList = new List<NetworkInterface>();
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                var type = n.NetworkInterfaceType;
                
                if (n.OperationalStatus == OperationalStatus.Up)
                {
                    // Only Ethernet and Wireless80211 fall through to the address checks; loopback
                    // and every other interface type skip to the next interface.
                    switch (n.NetworkInterfaceType)
                    {
                        case NetworkInterfaceType.Ethernet:
                        case NetworkInterfaceType.Wireless80211:
                            break;
                        case NetworkInterfaceType.Loopback:
                        default:
                            continue;
                    }
                    

                    IPInterfaceProperties ipProps = n.GetIPProperties();
                    var hasGateway = (ipProps.GatewayAddresses.Count > 0);
                    // An interface is added at most once because each Add is followed by a break.
                    // Addresses are checked in order, and the first usable IPv4 address or any
                    // IPv6 address admits the interface.
                    foreach (UnicastIPAddressInformation info in ipProps.UnicastAddresses)
                    {
                        if (info.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            if (info.IPv4Mask.Equals(IPAddress.Parse("0.0.0.0")) || info.Address.Equals(IPAddress.Loopback))
                            {
                                continue;
                            }
                            else
                            {
                                netIfList.Add(n);
                                break;
                            }
                    }
                        else if (info.Address.AddressFamily == AddressFamily.InterNetworkV6)
                        {
                            netIfList.Add(n);
                            break;
                        }
                    }
                }
            }
            return netIfList;
        }

        internal static IList<IPAddress> GetActiveIPs2()
        {
            IList<IPAddress> addrList = new List<IPAddress>();
            // The interfaces are already filtered to up Ethernet or Wi-Fi adapters with a usable
            // address, and no gateway is required. An interface admitted only through an IPv6
            // address adds nothing here.
            foreach (NetworkInterface n in GetActiveNetworkInterfaces())
            {
                var type = n.NetworkInterfaceType;
                IPInterfaceProperties ipProps = n.GetIPProperties();
                var hasGateway = (ipProps.GatewayAddresses.Count > 0);
                foreach (UnicastIPAddressInformation info in ipProps.UnicastAddresses)
                {
                    if (info.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        // This is the inverse of the test in GetActiveNetworkInterfaces, so every
                        // qualifying IPv4 address is returned, which can be several per interface.
                        if (!info.IPv4Mask.Equals(IPAddress.Parse("0.0.0.0")) && !info.Address.Equals(IPAddress.Loopback))
                        {
                            addrList.Add(info.Address);
                        }
                    }
                }
            }
            return addrList;
        }
    }
}
