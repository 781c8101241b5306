namespace TwinCAT.Obreren;

/// <summary>
/// Payload for removing a firewall rule, named by its UID (firewall table 0x0C).
/// </summary>
public sealed class FirewallDeleteRuleInput : IObrerenTransferInput
{
    private readonly uint _uid;

    public uint UID => _uid;

    public FirewallDeleteRuleInput(uint uid)
    {
        _uid = uid;
    }

    public byte[] Serialize()
    {
        byte[] result = new byte[4];
        ObrerenTransferSerializer.WriteUInt32(result, 0, _uid);
        return result;
    }
}
