namespace TwinCAT.TypeSystem
{
    using System;

    /// <summary>
    /// Exception during RPC Method invocation
    /// </summary>
    [Serializable]
    public class RpcInvokeException : SymbolException
    {
        /// <summary>
        /// Name of the method whose invocation raised this exception.
        /// </summary>
        private string _methodName;
    }
}
