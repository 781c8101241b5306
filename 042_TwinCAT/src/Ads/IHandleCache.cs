using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ads.SumCommand;

namespace TwinCAT.Ads;

/// <summary>
/// An ADS handle cache interface.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public interface IHandleCache : IDisposable
{
    /// <summary>
    /// Creates the variable handle.
    /// </summary>
    /// <param name="variableName">The symbol path.</param>
    /// <returns></returns>
    ResultHandle CreateVariableHandle(string variableName);

    /// <summary>
    /// Creates the variable handle.
    /// </summary>
    /// <param name="symbolPaths">The symbol paths.</param>
    /// <returns></returns>
    ResultSumHandles CreateVariableHandles(IList<string> symbolPaths);

    /// <summary>
    /// Creates the variable handle asynchronous.
    /// </summary>
    /// <param name="variableName">The symbol path.</param>
    /// <param name="cancel">The cancel.</param>
    /// <returns></returns>
    Task<ResultHandle> CreateVariableHandleAsync(string variableName, CancellationToken cancel);

    /// <summary>
    /// Creates the variable handle asynchronous.
    /// </summary>
    /// <param name="symbolPaths">The symbol paths.</param>
    /// <param name="cancel">The cancel.</param>
    /// <returns></returns>
    Task<ResultSumHandles> CreateVariableHandlesAsync(IList<string> symbolPaths, CancellationToken cancel);

    /// <summary>
    /// Deletes the variable handle.
    /// </summary>
    /// <param name="variableHandle">The variable handle.</param>
    ResultHandle DeleteVariableHandle(uint variableHandle);

    /// <summary>
    /// Deletes the variable handle.
    /// </summary>
    /// <param name="variableHandles">The variable handle.</param>
    ResultSumHandles DeleteVariableHandles(IList<uint> variableHandles);

    /// <summary>
    /// Deletes the variable handle asynchronous.
    /// </summary>
    /// <param name="variableHandle">The variable handle.</param>
    /// <param name="cancel">The cancel.</param>
    /// <returns></returns>
    Task<ResultHandle> DeleteVariableHandleAsync(uint variableHandle, CancellationToken cancel);

    /// <summary>
    /// Deletes the variable handle asynchronous.
    /// </summary>
    /// <param name="variableHandles">The variable handle.</param>
    /// <param name="cancel">The cancel.</param>
    /// <returns></returns>
    Task<ResultSumHandles> DeleteVariableHandlesAsync(IList<uint> variableHandles, CancellationToken cancel);

    /// <summary>
    /// Gets the handle count.
    /// </summary>
    /// <value>The handle count.</value>
    int HandleCount { get; }
}
