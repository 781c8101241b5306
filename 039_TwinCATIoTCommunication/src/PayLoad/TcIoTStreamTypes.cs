/*
 * Holds lowercase string identifiers for stream types, one per data source such as PLC, event
 * logger, vision, NC or diagnostics, with Meta listed apart.
 */
namespace TwinCAT.IoT.Communication.PayLoad
{
    /// <summary>
    /// These are const, so each literal is compiled into every assembly that references it, and
    /// changing a value means rebuilding those assemblies.
    /// </summary>
    public static class TcIoTStreamTypes
    {
        public const string Unknown = "unknown";
        public const string Plc = "plc";
        public const string EventLogger = "eventlogger";
        public const string Vision = "vision";
        public const string Camera = "camera";
        public const string Device = "device";
        public const string RtLog = "rtlog";
        public const string IpcDiag = "ipcdiag";
        public const string EcatDiag = "ecatdiag";
        public const string Nc = "nc";
        public const string Mc3 = "mc3";
        public const string Cnc = "cnc";
        public const string Power = "power";
        public const string TcCom = "tccom";
        public const string BacNet = "bacnet";
        public const string SysDiag = "sysdiag";
        public const string Task = "task";

        public const string Meta = "meta";
    }
}
