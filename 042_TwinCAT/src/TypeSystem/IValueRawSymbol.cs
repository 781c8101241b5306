namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// A symbol whose raw value can be accessed.
    /// </summary>
    public interface IValueRawSymbol : ISymbol
    {
    }
}
