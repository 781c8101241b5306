namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Virtual structed symbol instance (only readable)
    /// </summary>
    public interface IVirtualStructInstance : IStructInstance, IRpcCallableInstance
    {
        /// <summary>
        /// Adds a member value object to a parent symbol instance
        /// </summary>
        bool AddMember(ISymbol memberInstance, IVirtualStructInstance parent);
    }
}
