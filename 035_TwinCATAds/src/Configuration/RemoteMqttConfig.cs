/*
 * Adds two MQTT configuration types that are built only from XML. One uses the base parsing as is.
 * The other first reads a name and an SDO NetId through XPath and then runs the base MQTT parsing.
 */
using System.Xml.Linq;
using System.Xml.XPath;

namespace TwinCAT.Ads.Configuration
{
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public class RemoteJsonConfig : MqttConfig
    {
        internal RemoteJsonConfig(XElement element) : base(element)
        {
        }
    }

    public class RemoteEtherCATConfig : MqttConfig
    {
        string _name = string.Empty;
        public string Name { get { return _name; } }

        AmsNetId _sdoNetId = AmsNetId.Empty;
        public AmsNetId SdoNetId { get { return _sdoNetId; } }

        internal RemoteEtherCATConfig(XElement element) : base(element)
        {
        }

        protected override void ParseElement(XElement element)
        {
            // This override is reached from the MqttConfig constructor through virtual dispatch.
            // The paths are relative child paths, so "sdo/netId" means a netId element inside an
            // sdo element under this one.
            _name = element.XPathSelectElement("name")?.Value;
            var netIdString = element.XPathSelectElement("sdo/netId")?.Value;
            _sdoNetId = AmsNetId.Parse(netIdString);
            base.ParseElement(element);
        }
    }
}
