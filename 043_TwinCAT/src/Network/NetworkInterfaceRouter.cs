using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TwinCAT.Network;

/// <summary>
/// Utility class for determining the optimal network interface to reach a destination IP address.
/// Uses either OS routing table information or subnet analysis.
/// </summary>
public class NetworkInterfaceRouter
{
    /// <summary>
    /// Finds the best network interface to reach the specified destination IP address.
    /// </summary>
    /// <param name="destinationIP">The destination IP address to reach</param>
    /// <param name="useOsRouting">If true, uses OS routing table; if false, uses subnet analysis</param>
    /// <returns>The best network interface, or null if none found</returns>
    public static NetworkInterface FindInterfaceToReachDestination(IPAddress destinationIP, bool useOsRouting = true)
    {
        // Both strategies return null when no adapter is found rather than throwing.
        if (useOsRouting)
        {
            return FindInterfaceUsingOsRouting(destinationIP);
        }
        else
        {
            return FindInterfaceUsingSubnetAnalysis(destinationIP);
        }
    }

    /// <summary>
    /// Finds the best network interface to reach the specified destination IP address.
    /// </summary>
    /// <param name="destinationIP">The destination IP address to reach (as string)</param>
    /// <param name="useOsRouting">If true, uses OS routing table; if false, uses subnet analysis</param>
    /// <returns>The best network interface, or null if none found</returns>
    public static NetworkInterface FindInterfaceToReachDestination(string destinationIP, bool useOsRouting = true)
    {
        // A string that cannot be parsed gives null, the same result as when no interface is
        // found.
        if (IPAddress.TryParse(destinationIP, out IPAddress ipAddress))
        {
            return FindInterfaceToReachDestination(ipAddress, useOsRouting);
        }

        return null;
    }

    /// <summary>
    /// This lets the OS choose the source address for the destination, then maps that address back
    /// to an adapter. Any socket failure, such as no route, returns null.
    /// </summary>
    private static NetworkInterface FindInterfaceUsingOsRouting(IPAddress destinationIP)
    {
        try
        {
            // Create a UDP socket to determine the route
            using (System.Net.Sockets.Socket socket = new System.Net.Sockets.Socket(destinationIP.AddressFamily, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp))
            {
                // Connect to the destination (this doesn't actually send data)
                socket.Connect(new IPEndPoint(destinationIP, 1));

                // Get the local endpoint that was selected
                if (socket.LocalEndPoint is IPEndPoint localEndPoint)
                {
                    return FindInterfaceByLocalIP(localEndPoint.Address);
                }
            }
        }
        catch (System.Exception)
        {
        }

        return null;
    }

    /// <summary>
    /// The first adapter that is up and has an address on the same subnet wins, so the result
    /// depends on enumeration order. If there is no match, it falls back to any adapter with a
    /// gateway.
    /// </summary>
    private static NetworkInterface FindInterfaceUsingSubnetAnalysis(IPAddress destinationIP)
    {
        List<NetworkInterface> interfaces = NetworkInterface.GetAllNetworkInterfaces()
            .Where(ni => ni.OperationalStatus == OperationalStatus.Up)
            .ToList();

        // First, try to find interface on the same subnet
        foreach (NetworkInterface networkInterface in interfaces)
        {
            IPInterfaceProperties ipProperties = networkInterface.GetIPProperties();

            foreach (UnicastIPAddressInformation unicastAddress in ipProperties.UnicastAddresses)
            {
                if (unicastAddress.Address.AddressFamily == destinationIP.AddressFamily)
                {
                    if (destinationIP.AddressFamily == AddressFamily.InterNetwork)
                    {
                        // IPv4 subnet check
                        if (unicastAddress.IPv4Mask != null &&
                            IsInSameSubnet(unicastAddress.Address, destinationIP, unicastAddress.IPv4Mask))
                        {
                            return networkInterface;
                        }
                    }
                    else if (destinationIP.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        // IPv6 subnet check (simplified - using prefix length)
                        if (IsInSameIPv6Subnet(unicastAddress.Address, destinationIP, unicastAddress.PrefixLength))
                        {
                            return networkInterface;
                        }
                    }
                }
            }
        }

        // If no direct subnet match, find the interface with a default gateway
        return FindDefaultGatewayInterface();
    }

    private static bool IsInSameSubnet(IPAddress address1, IPAddress address2, IPAddress mask)
    {
        if (mask == null)
        {
            return false;
        }

        byte[] bytes1 = address1.GetAddressBytes();
        byte[] bytes2 = address2.GetAddressBytes();
        byte[] maskBytes = mask.GetAddressBytes();

        for (int i = 0; i < bytes1.Length; i++)
        {
            if ((bytes1[i] & maskBytes[i]) != (bytes2[i] & maskBytes[i]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// For example, a prefix of 60 compares 7 whole bytes and then the top 4 bits of byte 7. A
    /// prefix of 0 always matches.
    /// </summary>
    private static bool IsInSameIPv6Subnet(IPAddress address1, IPAddress address2, int prefixLength)
    {
        byte[] bytes1 = address1.GetAddressBytes();
        byte[] bytes2 = address2.GetAddressBytes();

        // Calculate how many complete bytes we need to compare
        int bytesToCompare = prefixLength / 8;
        int bitsInLastByte = prefixLength % 8;

        // Compare complete bytes
        for (int i = 0; i < bytesToCompare; i++)
        {
            if (bytes1[i] != bytes2[i])
            {
                return false;
            }
        }

        // Compare remaining bits if any
        if (bitsInLastByte > 0)
        {
            // With 4 remaining bits the mask is 0xF0, so only the high-order bits of the byte are
            // compared.
            byte mask = (byte) (0xFF << (8 - bitsInLastByte));
            if ((bytes1[bytesToCompare] & mask) != (bytes2[bytesToCompare] & mask))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// An adapter only qualifies if it has at least one gateway that is not the unspecified address
    /// (IPv4 or IPv6). The first such adapter that is up is returned.
    /// </summary>
    private static NetworkInterface FindDefaultGatewayInterface()
    {
        List<NetworkInterface> interfaces = NetworkInterface.GetAllNetworkInterfaces()
            .Where(ni => ni.OperationalStatus == OperationalStatus.Up)
            .ToList();

        foreach (NetworkInterface networkInterface in interfaces)
        {
            IPInterfaceProperties ipProperties = networkInterface.GetIPProperties();

            // Check if this interface has a gateway
            if (ipProperties.GatewayAddresses.Any(g => !g.Address.Equals(IPAddress.Any) &&
                                                       !g.Address.Equals(IPAddress.IPv6Any)))
            {
                return networkInterface;
            }
        }

        return null;
    }

    /// <summary>
    /// Unlike the other searches, this one also scans adapters that are down. The address comes
    /// from a live socket, so it needs an exact match.
    /// </summary>
    private static NetworkInterface FindInterfaceByLocalIP(IPAddress localIP)
    {
        foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
        {
            IPInterfaceProperties ipProperties = networkInterface.GetIPProperties();

            foreach (UnicastIPAddressInformation unicastAddress in ipProperties.UnicastAddresses)
            {
                if (unicastAddress.Address.Equals(localIP))
                {
                    return networkInterface;
                }
            }
        }

        return null;
    }
}
