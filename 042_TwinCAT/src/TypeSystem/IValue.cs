namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// A value of a symbol.
    /// </summary>
    public interface IValue
    {
    }
}
