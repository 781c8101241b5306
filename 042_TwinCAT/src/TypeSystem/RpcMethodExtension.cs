namespace TwinCAT.TypeSystem
{
    public static class RpcMethodExtension
    {
        /// <summary>
        /// Determines whether the rpc method has a void return type.
        /// </summary>
        /// <param name="method">The method.</param>
        /// <returns><c>true</c> if the method is a void implementation; otherwise, <c>false</c>.</returns>
        public static bool IsVoid(this IRpcMethod method)
        {
            // Decided by the size of the return type, not its name: any zero-byte return type
            // counts as void.
            return method.ReturnTypeSize == 0;
        }
    }
}
