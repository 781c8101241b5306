using System;
using System.Collections.Generic;
using TwinCAT.Core;

namespace TwinCAT.PlugInFramework
{
    /// <summary>
    /// Interface to a <see cref="IPlugIn"/> service Collection
    /// </summary>
    public interface IServiceContainer : IEnumerable<PlugInInfo>, IGetService
    {
        /// <summary>
        /// Add a <see cref="IPlugIn"/>
        /// </summary>
        void Add(IPlugIn plugIn);

        /// <summary>
        /// Query if Container contains a service
        /// </summary>
        /// <param name="plugInName">Name of plugin</param>
        bool ContainsService(string plugInName);

        /// <summary>
        /// Check if guid exists in the Container
        /// </summary>
        /// <param name="serviceId">Guid</param>
        bool ContainsService(Guid serviceId);

        /// <summary>
        /// Check if a <see cref="IPlugIn"/> exists in the Container
        /// </summary>
        /// <param name="plugIn">PlugIn</param>
        bool ContainsService(IPlugIn plugIn);

        /// <summary>
        /// Check if a certain PlugIn type exists
        /// </summary>
        /// <param name="type">Type</param>
        bool ContainsService(Type type);

        /// <summary>
        /// Count of entries in the Container
        /// </summary>
        int Count { get; }

        /// <summary>
        /// Signals if shutdown was initialized.
        /// </summary>
        bool IsShuttingDown { get; }

        /// <summary>
        /// Signals if shutdown has completed.
        /// </summary>
        bool IsShutDown { get; }

        /// <summary>
        /// Are all plugins ready
        /// </summary>
        bool IsReady { get; }

        /// <summary>
        /// Both events carry PlugInEventArgs, the same argument type as the plug-in's own
        /// Connected, Started and Disconnecting events.
        /// </summary>
        event EventHandler<PlugInEventArgs> StartupCompleted;

        event EventHandler<PlugInEventArgs> Disconnecting;

        /// <summary>
        /// Takes the same reason, hint and progress arguments as IPlugIn.QueryShutdown.
        /// </summary>
        bool QueryShutdown(ShutdownReason reason, ShutDownQueryHint mode, IProgressProvider progress);

        /// <summary>
        /// Returns a bool reporting its outcome, unlike Disconnect, which gives the caller no
        /// result.
        /// </summary>
        bool ShutDown(IProgressProvider progress);

        /// <summary>
        /// Like the plug-in lifecycle calls, it takes a progress provider for reporting.
        /// </summary>
        void Disconnect(IProgressProvider progress);
    }
}
