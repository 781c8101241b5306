namespace EtherCAT
{
    /// <summary>
    /// A link to a port of a connected device, named by the port and the device's physical address.
    /// </summary>
    public class EcPortLink
    {
        public EcPortLink(EcPort port, int physicalAddress)
        {
            Port = port;
            PhysicalAddress = physicalAddress;
        }

        public EcPort Port { get; }

        public int PhysicalAddress { get; }

        public override string ToString() => $"{PhysicalAddress}:{Port}";
    }
}
