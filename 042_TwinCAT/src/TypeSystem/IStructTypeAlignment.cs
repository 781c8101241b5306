using System.ComponentModel;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represents an ADS struct alignment
    /// </summary>
    public interface IStructTypeAlignment
    {

        /// <summary>
        /// Gets the prolog size of the struct
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        int PrologByteSize { get; }

        /// <summary>
        /// Gets the epilog size of the struct
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        int EpilogByteSize { get; }
    }
}
