namespace TwinCAT.ValueAccess;

using global::System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.TypeSystem;

/// <summary>
/// Interface for RPC method invocation
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public interface IAccessorRpc
{
    /// <summary>
    /// Tries to invoke RPC method on a symbol instance
    /// </summary>
    /// <param name="instance"></param>
    /// <param name="method">Method Information</param>
    /// <param name="inParameters">Method in-parameter values</param>
    /// <param name="outParametersSpec">Output parameter value specifications</param>
    /// <param name="retSpec">Return value parameter specification</param>
    /// <param name="outParameters">Out paramters</param>
    /// <param name="returnValue">Return value</param>
    /// <param name="timeStamp">Timestamp of method call</param>
    /// <returns>ADS error code</returns>
    int TryInvokeRpcMethod(IInstance instance, IRpcMethod method, object?[] inParameters, AnyTypeSpecifier[] outParametersSpec, AnyTypeSpecifier retSpec, out object?[]? outParameters, out object? returnValue, out DateTimeOffset? timeStamp);

    /// <summary>
    /// Invokes RPC method on a symbol instance (async method)
    /// </summary>
    /// <param name="instance">Symbol instance</param>
    /// <param name="method">Method Information</param>
    /// <param name="inParameters">Method in-parameter values</param>
    /// <param name="outParametersSpec">Output parameter value specifications</param>
    /// <param name="retSpec">Return value parameter specification</param>
    /// <param name="cancel">Cancellation token</param>
    Task<ResultRpcMethodAccess> InvokeRpcMethodAsync(IInstance instance, IRpcMethod method, object?[] inParameters, AnyTypeSpecifier[] outParametersSpec, AnyTypeSpecifier retSpec, CancellationToken cancel);
}
