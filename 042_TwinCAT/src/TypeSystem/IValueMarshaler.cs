namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Marshals the values of symbols.
    /// </summary>
    public interface IValueMarshaler
    {
    }
}
