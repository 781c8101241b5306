namespace TwinCAT.TypeSystem
{

    /// <summary>
    /// This interface represents an instance of an interface type.
    /// </summary>
    public interface IInterfaceInstance : ISymbol, IRpcCallableInstance
    {

        /// <summary>
        /// Gets the interface members
        /// </summary>
        ISymbolCollection<ISymbol> MemberInstances { get; }


        /// <summary>
        /// Specifies whether the interface has RPC methods.
        /// </summary>
        bool HasRpcMethods { get; }
    }
}
