using System.Text;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represents an instance with named attributes
    /// </summary>
    public interface IAttributedInstance : IInstance
    {

        /// <summary>
        /// Gets the attribute declarations
        /// </summary>
        ITypeAttributeCollection Attributes { get; }

        /// <summary>
        /// Gets the value encoding
        /// </summary>
        Encoding ValueEncoding { get; }

    }
}
