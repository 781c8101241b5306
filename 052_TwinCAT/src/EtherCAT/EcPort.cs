namespace EtherCAT
{
    /// <summary>
    /// The ports of an EtherCAT device; the value is the index in <see cref="EcBase.ConnectedSlaves"/>.
    /// </summary>
    public enum EcPort
    {
        A = 0,
        B = 1,
        C = 2,
        D = 3,
    }
}
