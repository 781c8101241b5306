/*
 * Immutable route entry holding a name, an AMS net ID and an address.
 */
using TwinCAT.Ads;

namespace TwinCAT.Ads.SystemService;

internal class Route(string name, AmsNetId netId, string address)
{
    public string Name => name;

    public AmsNetId NetId => netId;

    public string Address => address;
}
