using TwinCAT.Ads;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represents a process image address
    /// </summary>
    public interface IProcessImageAddress : IBitSize
    {
        /// <summary>
        /// Gets the index group address
        /// </summary>
        uint IndexGroup { get; }

        /// <summary>
        /// Gets the index offset address
        /// </summary>
        uint IndexOffset { get; }

        /// <summary>
        /// Specifies whether the symbol sits within the virtual PLC process image
        /// </summary>
        bool IsVirtual { get; }

    }
}
