namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// An instance of a struct type.
    /// </summary>
    public interface IStructInstance : IInterfaceInstance
    {
    }
}
