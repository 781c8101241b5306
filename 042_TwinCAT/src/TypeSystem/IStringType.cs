using System.Text;

namespace TwinCAT.TypeSystem
{

    /// <summary>
    /// Represents an ADS string type.
    /// </summary>
    public interface IStringType : IDataType, IBitSize
    {

        /// <summary>
        /// Gets the maximum number of characters that can be stored in the string type not including the trailing zero but considering the <see cref="Encoding"/>
        /// </summary>
        int Length { get; }

        /// <summary>
        /// Gets the byte encoding of the ADS string type
        /// </summary>
        System.Text.Encoding Encoding { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is fixed length.
        /// </summary>
        bool IsFixedLength { get; }

    }
}
