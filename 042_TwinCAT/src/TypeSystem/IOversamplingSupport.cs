using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Symbol with support for oversampling (PLC jitter compensation)
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public interface IOversamplingSupport {

        /// <summary>
        /// Gets a value indicating whether this instance is oversampling symbol..
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is oversampling; otherwise, <c>false</c>.
        /// </value>
        bool IsOversampled {  get; }

    }
}
