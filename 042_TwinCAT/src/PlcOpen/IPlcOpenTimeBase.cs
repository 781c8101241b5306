namespace TwinCAT.PlcOpen
{
    /// <summary>
    /// A PLCopen time or date type.
    /// </summary>
    public interface IPlcOpenTimeBase
    {
    }
}
