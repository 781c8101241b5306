namespace TwinCAT.TypeSystem
{

    /// <summary>
    /// Represents an ADS container type member
    /// </summary>
    public interface IMember : IField
    {

        /// <summary>
        /// Gets the offset of the member inside the container
        /// </summary>
        int Offset { get; }

        /// <summary>
        /// Gets the byte offset of the member inside the container
        /// </summary>
        int ByteOffset { get; }

        /// <summary>
        /// The bit offset [0..7] of the the member inside the container
        /// </summary>
        int BitOffset { get; }
    }
}
