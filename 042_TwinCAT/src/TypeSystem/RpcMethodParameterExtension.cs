namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Each test checks one flag on its own, so an in/out parameter gives true for both IsInput and
    /// IsOutput.
    /// </summary>
    public static class RpcMethodParameterExtension
    {
        /// <summary>
        /// Determines whether the parameter is input.
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        /// <returns><c>true</c> if the parameter is in; otherwise, <c>false</c>.</returns>
        public static bool IsInput(this IRpcMethodParameter parameter)
        {
            return (parameter.ParameterFlags).HasFlag(MethodParamFlags.In);
        }

        /// <summary>
        /// Determines whether the parameter is output.
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        /// <returns><c>true</c> if the parameter is out; otherwise, <c>false</c>.</returns>
        public static bool IsOutput(this IRpcMethodParameter parameter)
        {
            return (parameter.ParameterFlags).HasFlag(MethodParamFlags.Out);
        }

        /// <summary>
        /// Determines whether the parameter is a reference.
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        /// <returns><c>true</c> if the parameter is passed by reference; otherwise, <c>false</c>.</returns>
        public static bool IsReference(this IRpcMethodParameter parameter)
        {
            // By-reference passing is a separate flag, independent of direction.
            return (parameter.ParameterFlags).HasFlag(MethodParamFlags.ByReference);
        }
    }
}
