/*
 * Byte layout of one task record for marshalling; Pack = 1 places the fields back to back with no
 * padding, so the field order must match the data read.
 */
using System.Runtime.InteropServices;

namespace TwinCAT.SystemService.UI
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    class TaskInfoData
    {
        [MarshalAs(UnmanagedType.I1)]
        public bool active;

        /// <summary>
        /// The fixed buffer holds 17 characters including the terminator, so at most 16 name
        /// characters come through.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
        public string taskName = string.Empty;

        [MarshalAs(UnmanagedType.I1)]
        public bool firstCycle;

        [MarshalAs(UnmanagedType.I1)]
        public bool cycleTimeExceeded;

        /// <summary>
        /// These counters read -1 until a marshalled record fills them.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public int cycleTime = -1;

        [MarshalAs(UnmanagedType.U4)]
        public int lastExecTime = -1;

        [MarshalAs(UnmanagedType.I1)]
        public byte priority;

        [MarshalAs(UnmanagedType.U4)]
        public int cycleCount = -1;
    }

}
