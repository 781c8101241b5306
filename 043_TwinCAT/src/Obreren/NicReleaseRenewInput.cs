/*
 * Has no fields and serializes to one zero-valued byte.
 */
namespace TwinCAT.Obreren;

public sealed class NicReleaseRenewInput : IObrerenTransferInput
{
    public byte[] Serialize()
        => new byte[1];
}
