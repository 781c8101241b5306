/*
 * Serializes a share name, a user name and a 32-bit access-rights value; the header holds the two
 * string lengths and the rights value, with no total-size field.
 */
using System;

namespace TwinCAT.Obreren;

public sealed class SmbSetAccessRightsInput : IObrerenTransferInput
{
    private readonly string _shareName;
    private readonly string _userName;
    private readonly uint _accessRights;

    public string ShareName => _shareName;
    public string UserName => _userName;
    public uint AccessRights => _accessRights;

    public SmbSetAccessRightsInput(string shareName, string userName, uint accessRights)
    {
        // Both names are required; the access-rights value is passed through as given without
        // checks.
        _shareName = shareName ?? throw new ArgumentNullException(nameof(shareName));
        _userName = userName ?? throw new ArgumentNullException(nameof(userName));
        _accessRights = accessRights;
    }

    public byte[] Serialize()
    {
        byte[] shareBytes = ObrerenTransferSerializer.EncodeString(_shareName);
        byte[] userBytes = ObrerenTransferSerializer.EncodeString(_userName);

        // 12 is three 4-byte fields; a 6-byte share name and a 5-byte user name give 23.
        byte[] result = new byte[4 + 4 + 4 + shareBytes.Length + userBytes.Length];
        int offset = 0;

        ObrerenTransferSerializer.WriteUInt32(result, offset, (uint)shareBytes.Length);
        offset += 4;
        ObrerenTransferSerializer.WriteUInt32(result, offset, (uint)userBytes.Length);
        offset += 4;
        // The rights value sits at offset 8, after both lengths, so the strings start at offset
        // 12.
        ObrerenTransferSerializer.WriteUInt32(result, offset, _accessRights);
        offset += 4;
        Array.Copy(shareBytes, 0, result, offset, shareBytes.Length);
        offset += shareBytes.Length;
        Array.Copy(userBytes, 0, result, offset, userBytes.Length);

        return result;
    }
}
