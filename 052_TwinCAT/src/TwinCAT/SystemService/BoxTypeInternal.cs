namespace TwinCAT.SystemService
{
    /// <summary>
    /// Box type word of a coupler's upload table 0 (word 246); only the unknown type is named here.
    /// </summary>
    public enum BoxTypeInternal : ushort
    {
        Unknown = 0,
    }

}
