using System.Collections.Generic;

namespace TwinCAT.Ads.Native
{
    /// <summary>
    /// A UDP discovery message: header (magic cookie, invoke id, service id, response flag, sender address) and its tags.
    /// </summary>
    public class UdpDiscoveryInfo
    {
        public UdpDiscoveryInfo(int invokeId, UdpDiscoveryServiceID serviceId, bool response, AmsAddress address, IList<UdpDiscoveryTag> tags, uint magicCookie)
        {
            InvokeId = invokeId;
            ServiceId = serviceId;
            Response = response;
            Address = address;
            Tags = tags;
            MagicCookie = magicCookie;
        }

        public int InvokeId { get; }

        public UdpDiscoveryServiceID ServiceId { get; }

        public bool Response { get; }

        public AmsAddress Address { get; }

        public IList<UdpDiscoveryTag> Tags { get; }

        public uint MagicCookie { get; }
    }
}
