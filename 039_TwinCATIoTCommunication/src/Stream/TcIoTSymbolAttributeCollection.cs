/*
 * Wraps each property of a type-system property collection as a name/value TcIoTSymbolAttribute
 * and exposes the result read-only, in the source collection's enumeration order.
 */
using Privalix.TwinCAT.TypeSystem;
using System.Collections.ObjectModel;

namespace TwinCAT.IoT.Communication.Stream
{
    internal class TcIoTSymbolAttributeCollection :
        ReadOnlyCollection<TcIoTSymbolAttribute>
    {
        internal TcIoTSymbolAttributeCollection(ITcPropertyCollection properties)
            : base(CreateAttributes(properties))
        { }

        /// <summary>
        /// An empty property collection yields an empty list, so the attribute collection is then
        /// empty rather than null.
        /// </summary>
        private static List<TcIoTSymbolAttribute> CreateAttributes(ITcPropertyCollection properties)
        {
            List<TcIoTSymbolAttribute> attributes = new List<TcIoTSymbolAttribute>();
            foreach (ITcProperty property in properties)
            {
                attributes.Add(new TcIoTSymbolAttribute(property));
            }
            return attributes;
        }
    }
}
