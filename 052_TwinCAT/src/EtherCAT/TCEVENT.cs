/*
 * Event record laid out in sequence for marshalling, holding unsigned fields, a bool and two
 * fixed-length inline strings.
 */
namespace EtherCAT
{
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential)]
    internal struct TCEVENT
    {
        public uint class1;
        public uint prio;
        public uint id;
        public bool bquitrequired;
        public uint dataformatstraddress;
        public uint userflags;
        public uint flags;
        public uint streamtype;
        /// <summary>
        /// ByValTStr stores the text inline; SizeConst counts the terminating null, so longer
        /// strings are cut short.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)]
        public string sourcestring;
        public uint sourceid;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)]
        public string progid;
    }
}
