
/*
 * Declares the name and value pair that the attribute collections store.
 */
namespace TwinCAT.TypeSystem
{
    public interface IAdsAttribute
    {
        string Name { get; }
        string Value { get; }
    }
}
