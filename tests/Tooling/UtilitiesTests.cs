using System.IO;
using System.Xml;
using TwinCAT;
using TwinCAT.Ads;
using Xunit;

namespace TF3520.Tests.Tooling
{
    /// <summary>
    /// Plain classes of the tooling part (043).
    /// </summary>
    public class UtilitiesTests
    {
        [Fact]
        public void Address_from_net_id_bytes_and_int_port_keeps_both()
        {
            var address = new AmsAddressType(new byte[] { 10, 1, 2, 3, 1, 1 }, 851);

            Assert.Equal(AmsNetId.Parse("10.1.2.3.1.1"), address.NetId);
            Assert.Equal(851, address.Port);
        }

        [Fact]
        public void Empty_plc_info_collection_element_is_read_without_its_siblings()
        {
            using var reader = XmlReader.Create(new StringReader("<Outer><Plcs /><Next /></Outer>"));
            reader.MoveToContent();
            reader.ReadStartElement("Outer");

            var plcs = new PlcInfoCollection("Plcs", reader);

            Assert.Empty(plcs);
            Assert.Equal("Next", reader.Name);
        }
    }
}
