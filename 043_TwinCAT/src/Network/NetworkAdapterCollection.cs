namespace TwinCAT.Network;

using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net;

/// <summary>
/// NetworkAdapter collection
/// </summary>
public class NetworkAdapterCollection : INetworkAdapterCollection, IList<NetworkAdapter>
{
    /// <summary>
    /// Filled once on first read of Local and then reused for the life of the process; the adapter
    /// table is not re-read when local interfaces change.
    /// </summary>
    static ReadOnlyNetworkAdapterCollection? _local;

    List<NetworkAdapter> _list = new List<NetworkAdapter>();

    internal NetworkAdapterCollection()
    {
    }

    internal NetworkAdapterCollection(IEnumerable<NetworkAdapter> coll)
    {
        _list.AddRange(coll);
    }

    /// <summary>
    /// Gets the list of NICs on local host.
    /// </summary>
    public static ReadOnlyNetworkAdapterCollection Local
    {
        get
        {
            // The null check and assignment are not locked, so two threads reading Local at the
            // same time may both query the adapters; the later result replaces the earlier one.
            if (_local == null)
            {
                _local = IpHelperApi.GetAdapters();
            }
            return _local;
        }
    }

    /// <summary>
    /// Network adapter constructor
    /// </summary>
    /// <param name="bytes"></param>
    /// <param name="offset"></param>
    public NetworkAdapterCollection(ReadOnlySpan<byte> bytes, bool offset)
    {       
        // The byte buffer is parsed into adapters by IpHelperApi; the offset flag is handed on
        // unchanged.
        List<NetworkAdapter> coll = IpHelperApi.GetAdapters(bytes, offset);

        _list.AddRange(coll);
    }

    /// <summary>
    /// Returns the <see cref="NetworkAdapter"/> given the IP address
    /// </summary>
    /// <param name="ipAddress"></param>
    /// <returns></returns>
    public NetworkAdapter? Lookup(IPAddress ipAddress)
    {
        NetworkAdapter? adapter = null;

        this.TryGet(ipAddress, out adapter);

        return adapter;
    }

    /// <summary>
    /// Tries to get the network adapter for the specified NIC
    /// </summary>
    /// <param name="ipAddress"></param>
    /// <param name="adapter"></param>
    /// <returns></returns>
    public bool TryGet(IPAddress ipAddress, [NotNullWhen(true)] out NetworkAdapter? adapter)
    {
        // The first adapter that owns a NIC with exactly this address wins, in list order; a null
        // ipAddress throws here, not when nothing is found.
        foreach (NetworkAdapter info in this)
        {
            foreach (NICInfo nicInfo in info.NICs)
            {
                if (ipAddress.Equals(nicInfo.IP))
                {
                    adapter = info;
                    return true;
                }
            }
        }

        adapter = null;
        return false;
    }

    /// <summary>
    /// Try to resolve the best adapter for the IP address
    /// </summary>
    /// <param name="ipAddress"></param>
    /// <param name="includeDefaultGateway"></param>
    /// <param name="adapter"></param>
    /// <returns></returns>
    public bool TryGetBestAdapter(IPAddress ipAddress, bool includeDefaultGateway, [NotNullWhen(true)] out NetworkAdapter? adapter)
    {
        // Exact subnet matches are searched first over all adapters, and the gateway fallback is
        // used only when no NIC shares a subnet with the target.
        foreach (NetworkAdapter info in this)
        {
            foreach (NICInfo nicInfo in info.NICs)
            {
                if (nicInfo.SameSubNet(ipAddress))
                {
                    adapter = info;
                    return true;
                }
            }
        }

        // The gateway fallback always picks the first gateway port in list order, so adapter order
        // decides the route when several gateways exist.
        if (includeDefaultGateway && this.GatewayPorts.Count > 0)
        {
            adapter = GatewayPorts[0];
            return true;
        }

        adapter = null;
        return false;
    }

    /// <summary>
    /// Gets a readonly version of this collection
    /// </summary>
    /// <returns></returns>
    public ReadOnlyNetworkAdapterCollection AsReadOnly()
    {
        // The wrapper holds this list rather than a snapshot, so later Add or Remove calls on this
        // collection are visible through it.
        return new ReadOnlyNetworkAdapterCollection(this);
    }

    /// <summary>
    /// Gets the index of the network adapter item in the list
    /// </summary>
    /// <param name="item">Item to find index for.</param>
    /// <returns>The index of the item in the list</returns>
    public int IndexOf(NetworkAdapter item)
    {
        return _list.IndexOf(item);
    }

    /// <summary>
    /// Inserts a adapter of the given index.
    /// </summary>
    /// <param name="index">The zero-based index.</param>
    /// <param name="item">The adapter to insert.</param>
    public void Insert(int index, NetworkAdapter item)
    {
        _list.Insert(index, item);
    }

    /// <summary>
    /// Removes a adapter at the specific index.
    /// </summary>
    /// <param name="index">The zero-based index of the adapter.</param>
    public void RemoveAt(int index)
    {
        _list.RemoveAt(index);
    }

    /// <summary>
    /// Gets or sets the adapter at the given index.
    /// </summary>
    public NetworkAdapter this[int index]
    {
        get
        {
            return _list[index];
        }
        set
        {
            _list[index] = value;
        }
    }

    /// <summary>
    /// Adds a adapter to the collection
    /// </summary>
    /// <param name="item"></param>
    public void Add(NetworkAdapter item)
    {
        _list.Add(item);
    }

    /// <summary>
    /// Clears the collection
    /// </summary>
    public void Clear()
    {
        _list.Clear();
    }

    /// <summary>
    /// Returns true if the collection contains the specified adapter.
    /// </summary>
    /// <param name="item">Item to search for.</param>
    /// <returns>True if found.</returns>
    public bool Contains(NetworkAdapter item)
    {
        return _list.Contains(item);
    }

    /// <summary>
    /// Copies the adapters to the specified array.
    /// </summary>
    /// <param name="array">The array to copy to.</param>
    /// <param name="arrayIndex">The starting index of the copy.</param>
    public void CopyTo(NetworkAdapter[] array, int arrayIndex)
    {
        _list.CopyTo(array, arrayIndex);
    }

    /// <summary>
    /// Gets the number of adapters in the collection.
    /// </summary>
    public int Count
    {
        get
        {
            return _list.Count;
        }
    }

    /// <summary>
    /// Gets a value indicating whether the collection is read only.
    /// </summary>
    public bool IsReadOnly
    {
        get
        {
            return false;
        }
    }

    /// <summary>
    /// Removes the specified adapter from the collection
    /// </summary>
    /// <param name="item">Item to remove.</param>
    /// <returns>True if the adapter was successfully removed.</returns>
    public bool Remove(NetworkAdapter item)
    {
        return _list.Remove(item);
    }

    /// <summary>
    /// Returns an enumerator over the adapters.
    /// </summary>
    /// <returns></returns>
    public IEnumerator<NetworkAdapter> GetEnumerator()
    {
        return _list.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        // The non-generic enumerator boxes the list enumerator; it walks the same items as the
        // generic one.
        return _list.GetEnumerator();
    }

    /// <summary>
    /// Gets the list of network adapters that represent gateway ports
    /// </summary>
    public ReadOnlyNetworkAdapterCollection GatewayPorts
    {
        get
        {
            // A fresh filtered collection is built on every access; callers that read GatewayPorts
            // several times pay for the scan each time and may see different results if the list
            // changed in between.
            NetworkAdapterCollection gateways = new NetworkAdapterCollection();
            foreach (NetworkAdapter adapter in this)
            {
                if (adapter.IsGatewayPort)
                {
                    gateways.Add(adapter);
                }
            }

            return new ReadOnlyNetworkAdapterCollection(gateways);
        }
    }

    /// <summary>
    /// Adapters with valid IP
    /// </summary>
    public ReadOnlyNetworkAdapterCollection AdaptersWithIPAddress
    {
        get
        {
            // Adapters with no NIC entry are dropped, so consumers that index NICs[0] on the
            // result can rely on at least one entry.
            NetworkAdapterCollection coll = new NetworkAdapterCollection();
            foreach (NetworkAdapter adapter in this)
            {
                if (adapter.NICs.Count > 0)
                {
                    coll.Add(adapter);
                }
            }

            return coll.AsReadOnly();
        }
    }

    /// <summary>
    /// Gets the list of network interfaces
    /// </summary>
    /// <returns></returns>
    public ReadOnlyNICInfoCollection NICs
    {
        get
        {
            // NICs are flattened in adapter order and then NIC order, which keeps the search order
            // used by the subnet matching that reads this list.
            NICInfoCollection coll = new NICInfoCollection();
            foreach (NetworkAdapter adapter in this)
            {
                coll.AddRange(adapter.NICs);
            }
            return coll.AsReadOnly();
        }
    }
}
