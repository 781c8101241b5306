using System.ComponentModel;

namespace TwinCAT.Ads.Sampling
{
    /// <summary>
    /// The mode of sampling to be applied.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public enum SamplingMode
    {
        /// <summary>Raw byte sampling mode.</summary>
        Raw = 0,

        /// <summary>Raw sampling into a fixed-size buffer.</summary>
        RawFixedBuffer = 1,

        /// <summary>Typed sampling mode.</summary>
        Typed = 2,

        /// <summary>Dynamic sampling mode.</summary>
        Dynamic = 3
    }
}
