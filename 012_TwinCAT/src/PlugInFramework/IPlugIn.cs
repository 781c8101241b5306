/*
 * Declares what a plug-in offers its host: attaching to a service container, staged startup and
 * disconnection callbacks with progress reporting, matching events, a shutdown query, and state
 * flags.
 */
using System;
using System.ComponentModel.Composition;
using TwinCAT.Core;

namespace TwinCAT.PlugInFramework;

/// <summary>
/// InheritedExport makes MEF export every type implementing this interface under the IPlugIn
/// contract, so implementations need no Export attribute of their own.
/// </summary>
[InheritedExport]
public interface IPlugIn : IGetService, IPlugInMetadata
{
    IServiceContainer PlugInManager { get; }

    void OnConnection(IServiceContainer componentContainer, ConnectReason connectReason, IProgressProvider progress);

    event EventHandler<PlugInEventArgs> Connected;
    
    void BeforeStartupComplete();
        
    void OnStartupComplete(IProgressProvider progress);
        
    void OnStartupCompleted(IProgressProvider progress);

    event EventHandler<PlugInEventArgs> Started;

    void BeforeDisconnect();

    event EventHandler<PlugInEventArgs> Disconnecting;

    void OnDisconnection(IProgressProvider progress);

    event EventHandler<PlugInEventArgs> Disconnected;
    bool IsPlugInShuttingDown { get; }
    bool QueryShutdown(ShutdownReason shutdownReason, ShutDownQueryHint commandMode, IProgressProvider progress);
    bool IsStartupComplete { get; }
    bool IsStartupCompleted { get; }
    bool IsPlugInReady { get; }
    bool Registered { get; set; }
    bool IsSelfRegistering { get; }
}
