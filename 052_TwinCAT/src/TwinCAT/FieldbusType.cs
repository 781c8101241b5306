namespace TwinCAT
{
    /// <summary>
    /// Fieldbus Types
    /// </summary>
    public enum FieldbusType
    {
        /// <summary>
        /// No Device or unknown device
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Lightbus CIF-50
        /// </summary>        
        Lightbus = 1,
        /// <summary>
        /// Profibus CIF-50
        /// </summary>        
        ProfibusDP = 2,
        /// <summary>
        /// Interbus CIF-50
        /// </summary>        
        Interbus = 3,
        /// <summary>
        /// Local System
        /// </summary>        
        Local = 4,
        /// <summary>
        /// Sercos Sercans
        /// </summary>        
        Sercos = 5,
        /// <summary>
        /// RS 232 System
        /// </summary>
        SerialRS232 = 6,
        /// <summary>
        /// CAN Open System
        /// </summary>
        CANOpen = 7,
        /// <summary>
        /// RS 485 System
        /// </summary>
        SerialRS485 = 8,
        /// <summary>
        /// Device.Net
        /// </summary>
        DeviceNet = 9,
        /// <summary>
        /// K-BUS
        /// </summary>
        LocalKBus = 10,
        /// <summary>
        /// virtual Ethernet
        /// </summary>
        VirtualEthernet = 11,
        /// <summary>
        /// SERCOS Slave (ARM)
        /// </summary>
        SercosSlave = 12,
        /// <summary>
        /// PROFIBUS DP Slave
        /// </summary>
        ProfibusDPSlave = 13,
        /// <summary>
        /// InterBus Slave
        /// </summary>
        InterbusSlave = 14,
        /// <summary>
        /// Device.Net Slave
        /// </summary>
        DeviceNetSlave = 15,
        /// <summary>
        /// USB
        /// </summary>
        USB = 16,
        /// <summary>
        /// K-BUS for CX
        /// </summary>
        CX1000KBus = 17,
        /// <summary>
        /// Real-time Ethernet
        /// </summary>
        RTEthernet = 18,
        /// <summary>
        /// EtherCAT
        /// </summary>
        EtherCAT = 19,
        /// <summary>
        /// Virtual Profinet
        /// </summary>
        VProfinet = 20
    }
}
