using Privalix.TwinCAT.TypeSystem;

namespace TwinCAT.IoT.Communication.Stream
{
    /// <summary>
    /// Symbol Attribute
    /// - Name <see cref="Name"/>
    /// - Value <see cref="Value"/>
    /// 
    /// </summary>
    public class TcIoTSymbolAttribute
    {
        /// <summary>
        /// Name and value are taken from the property once, at construction; both members are
        /// get-only, so the attribute never changes afterwards.
        /// </summary>
        internal TcIoTSymbolAttribute(ITcProperty prop)
            : this(prop.Name, prop.Value)
        { }

        /// <summary>
        /// Constructor
        /// <see cref="TcIoTSymbolAttribute"/>
        /// </summary>
        /// <param name="Name"><see cref="Name"/></param>
        /// <param name="Value"><see cref="Value"/></param>
        public TcIoTSymbolAttribute(string Name, string Value)
        {
            // Stored as given, null included.
            this.Name = Name;
            this.Value = Value;
        }
        /// <summary>
        /// The Symbol Attribute's Name
        /// </summary>
        public string Name { get; }
        /// <summary>
        /// The Symbol Attribute's Value
        /// </summary>
        public string Value { get; }
    }
}
