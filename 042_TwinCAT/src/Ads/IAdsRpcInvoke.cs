using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads;

/// <summary>
/// An ADS RPC Method invocation interface.
/// </summary>
public interface IAdsRpcInvoke
{
    /// <summary>
    /// Invokes the RPC method
    /// </summary>
    /// <param name="symbolPath">The source symbol.</param>
    /// <param name="methodName">The method name.</param>
    /// <param name="inParameters">Method in-arguments.</param>
    /// <returns>Method return value.</returns>
    object InvokeRpcMethod(string symbolPath, string methodName, object[] inParameters);

    /// <summary>
    /// Invokes the rpc method.
    /// </summary>
    /// <param name="symbolPath">The source symbol.</param>
    /// <param name="methodName">The method name.</param>
    /// <param name="inParameters">Method in-arguments.</param>
    /// <param name="outParameters">Method out-arguments.</param>
    /// <returns>Method return value.</returns>
    object InvokeRpcMethod(string symbolPath, string methodName, object[] inParameters, out object[] outParameters);

    /// <summary>
    /// Invokes the RPC method
    /// </summary>
    /// <param name="symbolPath">The source symbol.</param>
    /// <param name="methodName">The method name.</param>
    /// <param name="inParameters">Method in-arguments.</param>
    /// <param name="retSpecifier">An optional return specifier</param>
    /// <returns>Method return value.</returns>
    [EditorBrowsable(EditorBrowsableState.Never)]
    object InvokeRpcMethod(string symbolPath, string methodName, object[] inParameters, AnyTypeSpecifier retSpecifier);

    /// <summary>
    /// Invokes the RPC method
    /// </summary>
    /// <param name="symbolPath">The source symbol.</param>
    /// <param name="methodName">The method name.</param>
    /// <param name="inParameters">Method in-arguments.</param>
    /// <param name="outSpecifiers">The <see cref="AnyTypeSpecifier"/> for all out parameters</param>
    /// <param name="retSpecifier">The <see cref="AnyTypeSpecifier"/> for the return-type</param>
    /// <param name="outParameters">Method out-arguments.</param>
    /// <returns>Method return value.</returns>
    object InvokeRpcMethod(string symbolPath, string methodName, object[] inParameters, AnyTypeSpecifier[] outSpecifiers, AnyTypeSpecifier retSpecifier, out object[] outParameters);

    /// <summary>
    /// Invokes the rpc method.
    /// </summary>
    /// <param name="symbolPath">The source symbol.</param>
    /// <param name="methodName">The method name.</param>
    /// <param name="inParameters">Method in-arguments.</param>
    /// <param name="retValue">The returned value.</param>
    /// <returns></returns>
    AdsErrorCode TryInvokeRpcMethod(string symbolPath, string methodName, object[] inParameters, out object retValue);

    /// <summary>
    /// Tries the invoke rpc method.
    /// </summary>
    /// <param name="symbolPath">The source symbol.</param>
    /// <param name="methodName">The method name.</param>
    /// <param name="inParameters">The in parameters.</param>
    /// <param name="outParameters">The out parameters.</param>
    /// <param name="retValue">The ret value.</param>
    /// <returns>A <see cref="AdsErrorCode"/> indicating the result.</returns>
    AdsErrorCode TryInvokeRpcMethod(string symbolPath, string methodName, object[] inParameters, out object[] outParameters, out object retValue);

    /// <summary>
    /// Invokes the RPC method
    /// </summary>
    /// <param name="symbolPath">The source symbol.</param>
    /// <param name="methodName">The method name.</param>
    /// <param name="inParameters">Method in-arguments.</param>
    /// <param name="outSpecifiers">The <see cref="AnyTypeSpecifier"/> for all out parameters</param>
    /// <param name="retSpecifier">The <see cref="AnyTypeSpecifier"/> for the return-type</param>
    /// <param name="outParameters">Method out-arguments.</param>
    /// <param name="retValue">The returned value.</param>
    /// <returns>A <see cref="AdsErrorCode"/> indicating the result.</returns>
    AdsErrorCode TryInvokeRpcMethod(string symbolPath, string methodName, object[] inParameters, AnyTypeSpecifier[] outSpecifiers, AnyTypeSpecifier retSpecifier, out object[] outParameters, out object retValue);

    /// <summary>
    /// Invokes the RPC method
    /// </summary>
    /// <param name="symbol">The source symbol.</param>
    /// <param name="method">The method symbol.</param>
    /// <param name="inParameters">Method in-arguments.</param>
    /// <param name="outSpecifiers">The <see cref="AnyTypeSpecifier"/> for all out parameters</param>
    /// <param name="retSpecifier">The <see cref="AnyTypeSpecifier"/> for the return-type</param>
    /// <param name="outParameters">Method out-arguments.</param>
    /// <param name="retValue">The returned value.</param>
    /// <returns>A <see cref="AdsErrorCode"/> indicating the result.</returns>
    AdsErrorCode TryInvokeRpcMethod(IRpcCallableInstance symbol, IRpcMethod method, object[] inParameters, AnyTypeSpecifier[] outSpecifiers, AnyTypeSpecifier retSpecifier, out object[] outParameters, out object retValue);

    /// <summary>
    /// Invokes the RPC method
    /// </summary>
    /// <param name="symbolPath">The source symbol.</param>
    /// <param name="methodName">The method name.</param>
    /// <param name="inParameters">Method in-arguments.</param>
    /// <param name="cancel">The cancel.</param>
    /// <returns>ResultRpcMethod.</returns>
    Task<ResultRpcMethod> InvokeRpcMethodAsync(string symbolPath, string methodName, object[] inParameters, CancellationToken cancel);

    /// <summary>
    /// Invokes the RPC method
    /// </summary>
    /// <param name="symbolPath">The source symbol.</param>
    /// <param name="methodName">The method name.</param>
    /// <param name="inParameters">Method in-arguments.</param>
    /// <param name="outSpecifiers">The <see cref="AnyTypeSpecifier"/> for all out parameters</param>
    /// <param name="retSpecifier">The <see cref="AnyTypeSpecifier"/> for the return-type</param>
    /// <param name="cancel">The cancel.</param>
    /// <returns>ResultRpcMethod.</returns>
    Task<ResultRpcMethod> InvokeRpcMethodAsync(string symbolPath, string methodName, object[] inParameters, AnyTypeSpecifier[] outSpecifiers, AnyTypeSpecifier retSpecifier, CancellationToken cancel);

    /// <summary>
    /// Invokes the RPC method
    /// </summary>
    /// <param name="symbol">The source symbol.</param>
    /// <param name="method">The method symbol.</param>
    /// <param name="inParameters">Method in-arguments.</param>
    /// <param name="outSpecifiers">The <see cref="AnyTypeSpecifier"/> for all out parameters</param>
    /// <param name="retSpecifier">The <see cref="AnyTypeSpecifier"/> for the return-type</param>
    /// <param name="cancel">The cancel.</param>
    /// <returns>ResultRpcMethod.</returns>
    Task<ResultRpcMethod> InvokeRpcMethodAsync(IRpcCallableInstance symbol, IRpcMethod method, object[] inParameters, AnyTypeSpecifier[] outSpecifiers, AnyTypeSpecifier retSpecifier, CancellationToken cancel);
}
