namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Object has a bit size
    /// </summary>
    public interface IBitSize
    {

        /// <summary>
        /// Gets the size in bytes
        /// </summary>
        int Size { get; }

        /// <summary>
        /// Specifies whether the type has a bit size
        /// </summary>
        bool IsBitType { get; }

        /// <summary>
        /// Gets the bit size
        /// </summary>
        int BitSize { get; }

        /// <summary>
        /// Gets the byte size calculated from BitSize
        /// </summary>
        int ByteSize { get; }

        /// <summary>
        /// Specifies whether the BitSize is byte aligned
        /// </summary>
        bool IsByteAligned { get; }

    }
}
