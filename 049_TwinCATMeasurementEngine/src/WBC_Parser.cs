/*
 * Turns an XML fragment with a WBC root into key/value pairs. A non-empty DisplayName element
 * becomes the WBC_DisplayName pair, and each Property with a non-empty Name and Value adds that
 * pair. Any other root yields an empty array, while malformed XML throws from XElement.Parse.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using TwinCAT.Measurement.Engine.Helper;

#nullable enable
namespace TwinCAT.Measurement.Engine
{
    internal static class WBC_Parser
    {
        internal static KeyValuePair<string, string>[] ParseProperties(string xml)
        {
            var list = new List<KeyValuePair<string, string>>();
            var xm = XElement.Parse(xml);
            if (xm?.Name.LocalName == "WBC")
            {
                var dispName = xm.Element("DisplayName")?.Value;
                if (!string.IsNullOrEmpty(dispName))
                {
                    list.AddUncached("WBC_DisplayName", dispName);
                }
                // Several Properties elements are allowed, and the Property children of all of
                // them are collected in document order.
                var propRoots = xm.Elements("Properties");
                if (propRoots != null)
                {
                    foreach (var prop in propRoots.Elements("Property"))
                    {
                        var name = prop.Element("Name")?.Value;
                        if (!string.IsNullOrEmpty(name))
                        {
                            var val = prop.Element("Value")?.Value;
                            if (!string.IsNullOrEmpty(val))
                            {
                                list.Add(name, val!);
                            }
                        }
                    }
                }
            }
            return list.ToArray();
        }
    }
}
