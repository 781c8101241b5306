namespace TwinCAT.TypeSystem
{

    /// <summary>
    /// Represents a type that has methods that can be called via ADS RPC
    /// </summary>
    public interface IRpcCallableType
    {
        /// <summary>
        /// Gets a declared method call
        /// </summary>
        IRpcMethodCollection RpcMethods { get; }

    }
}
