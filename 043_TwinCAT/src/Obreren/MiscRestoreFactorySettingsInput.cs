namespace TwinCAT.Obreren;

/// <summary>
/// The request carries no data; as for the NIC release/renew request, the payload is a single zero byte.
/// </summary>
public sealed class MiscRestoreFactorySettingsInput : IObrerenTransferInput
{
    public byte[] Serialize()
        => new byte[1];
}
