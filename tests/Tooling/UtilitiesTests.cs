/*
 * Checks XML round trips of tooling collection and info types, using XmlReader and XmlWriter over
 * strings. Reading an empty collection element must leave the reader on the next sibling, a
 * sub-route must be written back as a sub-route, and a two-part version must survive writing and
 * reading.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using TwinCAT;
using TwinCAT.Services;
using Xunit;

namespace TF3520.Tests.Tooling
{
    /// <summary>
    /// Plain classes of the tooling part (043).
    /// </summary>
    public class UtilitiesTests
    {
        [Fact]
        public void Empty_plc_info_collection_element_is_read_without_its_siblings()
        {
            using var reader = XmlReader.Create(new StringReader("<Outer><Plcs /><Next /></Outer>"));
            reader.MoveToContent();
            // Leaves the reader on Plcs, the position the collection constructor starts from.
            reader.ReadStartElement("Outer");

            var plcs = new PlcInfoCollection("Plcs", reader);

            Assert.Empty(plcs);
            // The empty element is consumed, and Next is left for the caller.
            Assert.Equal("Next", reader.Name);
        }

        [Fact]
        public void Route_collection_element_with_no_routes_is_read_without_its_siblings()
        {
            // Here the empty element has separate start and end tags, unlike the self-closing Plcs
            // element in the previous test.
            using var reader = XmlReader.Create(new StringReader("<Outer><Routes></Routes><Next /></Outer>"));
            reader.MoveToContent();
            reader.ReadStartElement("Outer");

            var routes = new ConfiguredRouteCollection("Routes", reader, TwinCAT.Ads.AmsNetId.Local);

            Assert.Empty(routes);
            Assert.Equal("Next", reader.Name);
        }

        [Fact]
        public void Route_collection_with_a_sub_route_is_written_back_as_a_sub_route()
        {
            using var reader = XmlReader.Create(new StringReader("<Routes><SubRoute><Name>Sub</Name><NetId>1.2.3.4.1.1</NetId></SubRoute></Routes>"));
            reader.MoveToContent();
            var routes = new ConfiguredRouteCollection("Routes", reader, TwinCAT.Ads.AmsNetId.Local);

            var xml = new StringBuilder();
            using (var writer = XmlWriter.Create(xml))
                routes.Serialize("Routes", writer, true, false);

            // The written XML must keep the SubRoute element with its name.
            Assert.Contains("<SubRoute><Name>Sub</Name>", xml.ToString());
        }

        [Fact]
        public void Application_info_with_a_two_part_version_is_written_and_read_back()
        {
            var xml = new StringBuilder();
            using (var writer = XmlWriter.Create(xml))
                new ApplicationInfo("Product", new Version(1, 2), 1, "Company").Serialize(writer);

            using var reader = XmlReader.Create(new StringReader(xml.ToString()));
            reader.MoveToContent();

            Assert.Equal(new Version(1, 2), new ApplicationInfo(reader).ProductVersion);
        }
    }
}
