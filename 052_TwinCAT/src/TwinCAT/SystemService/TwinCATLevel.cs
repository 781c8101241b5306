using System;

namespace TwinCAT.SystemService
{
    /// <summary>
    /// TwinCAT level
    /// </summary>
    public enum TwinCATLevel
    {
        /// <summary>
        /// TwinCAT Level Unknown (Timelimited)
        /// </summary>
        [Obsolete("Use None or Evaluation instead!", false)]
        Unknown = 0,

        /// <summary>
        /// TwinCAT Level None (Timelimited)
        /// </summary>
        None = 0,

        /// <summary>
        /// TwinCAT Level Evaluation (Timelimited)
        /// </summary>
        Evaluation = 0,

        /// <summary>
        /// TwinCAT Level I/O
        /// </summary>
        IO = 1,

        /// <summary>
        /// TwinCAT Level PLC
        /// </summary>
        PLC = 2,

        /// <summary>
        /// TwinCAT Level Ptp
        /// </summary>
        NcPtp = 3,

        /// <summary>
        /// TwinCAT Level Interpolation
        /// </summary>
        NcI = 4
    }
}
