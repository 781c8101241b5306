namespace TwinCAT.PlcOpen
{
    /// <summary>
    /// A PLCopen time or date type with its managed value type and its raw (ticks) type.
    /// </summary>
    public interface IPlcOpenTimeBase<TManaged, TTicks> : IPlcOpenTimeBase
    {
        TManaged Value { get; }

        TTicks Ticks { get; }
    }
}
