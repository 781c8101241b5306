/*
 * Builds an XPath-like string for an XmlNode by walking up its ancestors. It chains one locator
 * per level, so the chain runs from the topmost ancestor down to the node, then writes each level
 * in that order. Names take prefixes from an optional map of namespace URI to prefix. Unique paths
 * are absolute and give every step a one-based position among same-named siblings. Relative paths
 * stop below a given parent and drop the leading slash.
 */
namespace TwinCAT.Core.Xml
{
    using System;
    using System.Text;
    using System.Xml;
    using System.Collections.Generic;

    /// <summary>
    /// Determines the XPath location of an <see cref="XmlNode"/>.
    /// </summary>
    public class XPathNodeLocator
    {
        private XPathNodeLocator next;
        private readonly XmlNode node;
        private readonly Dictionary<string, string> namespaceMap;

        private XPathNodeLocator(Dictionary<string, string> namespaceMap, XmlNode node)
        {
            this.node = node;
            this.namespaceMap = namespaceMap ?? new Dictionary<string, string>();
        }

        /// <summary>
        /// For example, for the second b in &lt;a&gt;&lt;b/&gt;&lt;b/&gt;&lt;/a&gt;, the chain is a
        /// then b, giving "/a[1]/b[2]"; the walk stops before the document node.
        /// </summary>
        public static string GetUniqueLocation(Dictionary<string, string> namespaceMap, XmlNode node)
        {
            var loc = new XPathNodeLocator(namespaceMap, node);
            while (node.ParentNode != null)
            {
                node = node.ParentNode;
                if(node is XmlDocument)
                {
                    break;
                }
                loc = new XPathNodeLocator(namespaceMap, node) { next = loc };
            }
            return loc.Xpath(true);
        }

        public static string GetLocation(Dictionary<string, string> namespaceMap, XmlNode parent, XmlNode node)
        {
            var loc = new XPathNodeLocator(namespaceMap, node);
            // Stops once the given parent is reached, so that parent and its ancestors are left
            // out. With parent a, the same second b yields just "b".
            while (node.ParentNode != null && node.ParentNode != parent)
            {
                node = node.ParentNode;
                if (node is XmlDocument)
                {
                    break;
                }
                loc = new XPathNodeLocator(namespaceMap, node) { next = loc };
            }
            return loc.Xpath(false);
        }

        private string Xpath(bool unique)
        {
            var sb = new StringBuilder();
            var current = this;
            do
            {
                // Names starting with '#' (text, comments, the document and others) add no step;
                // only a #document node still adds a root slash.
                if (current.node.Name.StartsWith("#", StringComparison.OrdinalIgnoreCase))
                {
                    if (current.node.Name == "#document")
                    {
                        sb.Append('/');
                    }
                }
                else
                {
                    sb.Append('/');
                    if (current.node is XmlAttribute)
                    {
                        sb.Append('@');
                    }
                    sb.Append(this.FullName(current.node));
                    if (unique)
                    {
                        sb.Append('[');
                        sb.Append(current.IndexInParent);
                        sb.Append(']');
                    }
                }
                current = current.next;
            }
            while (current != null);
            if (!unique && sb.Length > 0)
            {
                sb.Remove(0, 1);
            }
            return sb.ToString();
        }

        private string FullName(XmlNode _node)
        {
            // For example, a map of "urn:x" to "p" turns an element in that namespace with local
            // name item into "p:item", whatever prefix the document used. Otherwise the node's own
            // qualified name is kept.
            if (string.IsNullOrEmpty(_node.NamespaceURI) || !this.namespaceMap.ContainsKey(_node.NamespaceURI))
            {
                return _node.Name;
            }
            return this.namespaceMap[_node.NamespaceURI] + ":" + _node.LocalName;
        }

        private int IndexInParent
        {
            get
            {
                // Counts earlier siblings that share the node's full name, starting from 1; a node
                // without a parent gets 1.
                int index = 1;
                XmlNode parentNode = this.node.ParentNode;
                string fullName = this.FullName(this.node);
                if (parentNode != null)
                {
                    foreach (XmlNode sibling in parentNode.ChildNodes)
                    {
                        if (sibling == this.node)
                        {
                            break;
                        }
                        if (this.FullName(sibling) == fullName)
                        {
                            index++;
                        }
                    }
                }
                return index;
            }
        }
    }
}
