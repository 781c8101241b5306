using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ads;
using TwinCAT.ValueAccess;

namespace TwinCAT.TypeSystem
{

    /// <summary>
    /// Represents an instance that can call RPC methods (FBs and interfaces)
    /// </summary>
    public interface IRpcCallableInstance
    {
        /// <summary>
        /// Gets a declared method call
        /// </summary>
        IRpcMethodCollection RpcMethods { get; }

        /// <summary>
        /// Invokes the method with the specified name.
        /// </summary>
        /// <param name="methodName">Name of the method.</param>
        /// <param name="inParameters">Array of IN-parameters of the method as declared in the Plc.</param>
        /// <remarks>This method is a simplified version of the method <see cref="TryInvokeRpcMethod(string, object[], out object[], out object)"/>. Use the overload that allows transfer of return-, InOut- and  OUT- parameters for methods that return something or have InOut- or OUT-parameters.
        /// </remarks>
        object InvokeRpcMethod(string methodName, object[]? inParameters);

        /// <summary>
        /// Invokes the method with the specified name and the array of input parameters.
        /// </summary>
        /// <remarks>This property allows the invokation of methods with the Windows 32 calling convention StdCall.</remarks>
        /// <param name="methodName">Name of the method.</param>
        /// <param name="inParameters">Array of inout parameters of the method as declared in the Plc.</param>
        /// <param name="outParameters">Array of outtable in- and output parameters.</param>
        object InvokeRpcMethod(string methodName, object?[]? inParameters, out object[]? outParameters);

        /// <summary>
        /// Tries to invoke an RPC method.
        /// </summary>
        /// <param name="methodName">Name of the method.</param>
        /// <param name="inParameters">A <see cref="System.Object[]"/> array containing the input parameters. Can be a null reference.</param>
        /// <param name="retValue">Return value of the method.</param>
        /// <remarks>This is a simplified version of the method <see cref="TryInvokeRpcMethod(string, object[], out object[], out object)"/>. Use this method if only the <i>in</i> parameters and the return value are needed. Otherwise use the overload.
        /// </remarks>
        int TryInvokeRpcMethod(string methodName, object?[]? inParameters, out object retValue);

        /// <summary>
        /// Invokes the method with the specified name and the array of input parameters.
        /// </summary>
        /// <param name="methodName">Name of the method.</param>
        /// <param name="inParameters">A <code>System.Object[]</code> array containing the input parameters. Can be a null reference.</param>
        /// <param name="outParameters">
        /// An array of <code>System.Object</code> instances that represents inout and output parameters.The array must have the same length as the count of inout and output parameters of the method.If inout and output parameters are not present, the array must be <code>null</code>.
        /// </param>
        /// <param name="retValue">If the ADS operation succeeds, the return value of the method, otherwise <code>null</code>.</param>
        int TryInvokeRpcMethod(string methodName, object?[]? inParameters, out object[]? outParameters, out object retValue);

        /// <summary>
        /// Asynchronously calls an RPC method
        /// </summary>
        /// <param name="methodName">The method name</param>
        /// <param name="inParameters">The method in parameters</param>
        /// <param name="cancel">Cancellation token</param>
        /// <returns></returns>
        Task<ResultRpcMethodAccess> InvokeRpcMethodAsync(string methodName, object?[]? inParameters, CancellationToken cancel);

    }
}
