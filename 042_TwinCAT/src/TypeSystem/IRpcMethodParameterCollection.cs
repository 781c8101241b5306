using System.Collections.Generic;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Represents a collection of <see cref="IRpcMethodParameter"/> objects.
    /// </summary>
    public interface IRpcMethodParameterCollection : IList<IRpcMethodParameter>
    {

        /// <summary>
        /// Gets the LENGTHIS attribute parameter of a given RPC method parameter.
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        IRpcMethodParameter GetLengthIsParameter(IRpcMethodParameter parameter);
    }
}
