namespace TwinCAT.IOService
{
    /// <summary>
    /// Type of a box of an I/O device as the target's I/O server reports it (a 16-bit number).
    /// </summary>
    public enum BoxType : short
    {
        Unknown = 0,
    }
}
