namespace EtherCAT
{
    /// <summary>
    /// An EtherCAT slave (terminal or box). Nothing in this library creates one: the topology and state
    /// reads stay with the implementation that does.
    /// </summary>
    public abstract class EcSlave : EcBase
    {
    }
}
