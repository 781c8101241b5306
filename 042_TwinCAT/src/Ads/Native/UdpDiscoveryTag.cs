namespace TwinCAT.Ads.Native
{
    /// <summary>
    /// One tag of a UDP discovery message: its id and its raw data.
    /// </summary>
    public class UdpDiscoveryTag
    {
        public UdpDiscoveryTag(UdpDiscoveryTagID tagId, byte[] tag)
        {
            this.tagId = tagId;
            this.tag = tag;
        }

        public UdpDiscoveryTagID tagId;

        public byte[] tag;
    }
}
