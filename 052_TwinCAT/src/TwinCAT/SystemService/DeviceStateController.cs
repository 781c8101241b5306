/*
 * Drives the TwinCAT system state of one or more devices (run, config, stop, restart), shuts down
 * or reboots devices, and starts remote processes, by building command objects that share one
 * SystemServiceContext. For run, config and restart, the local system is handled first and
 * synchronously with half of the progress, and its failure is thrown before any remote work
 * starts. All remote NetIds then go into one collection command that runs on a thread-pool task
 * and is not awaited. That command's finish handler logs and reports errors and disposes it.
 * Progress is set to 100 in finally as soon as the task has been started, so 100 does not mean the
 * remote work is done.
 */
namespace TwinCAT.SystemService
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading.Tasks;
    using TwinCAT;
    using TwinCAT.SystemService.Commands;
    using TwinCAT.Ads;
    using TwinCAT.PlugInFramework;
    using TwinCAT.Services;
    using TwinCAT.Utilities;
    using TwinCAT.Utilities.Commands;
    using TwinCAT.Core;
    
    public class DeviceStateController : DeviceStateObserver, IDeviceStateController
    {
        /// <summary>
        /// Built once per controller from the SystemServiceClass singleton plug-in and passed to
        /// every command created here.
        /// </summary>
        private SystemServiceContext _context = new SystemServiceContext(SingletonPlugIn<SystemServiceClass>.GetInstanceOrThrow());
        public DeviceStateController(DeviceStateUpdateMode mode, int updateRate) : base(mode, updateRate)
        {
        }
        public DeviceStateController(DeviceStateUpdateMode mode) : base(mode, DeviceStateObserver.DefaultUpdateRate)
        {
        }
        public DeviceStateController(IEnumerable<AmsNetId> addresses, DeviceStateUpdateMode mode, int updateRate) : base(addresses, mode, updateRate)
        {
        }
        /// <summary>
        /// Acts on the Addresses held by the DeviceStateObserver base class.
        /// </summary>
        public void SetRunMode(bool reinitializeState, IProgressProvider progress)
        {
            this.SetRunMode(this.Addresses, reinitializeState, progress);
        }
        public void SetRunMode(ICollection<AmsNetId> netIds, bool reinitializeState, IProgressProvider progress)
        {
            try
            {
                // The local system is detected by either Local or LocalHost. Both are removed
                // from the remote list, so the local system is only switched once.
                bool containsLocal = netIds.Contains(AmsNetId.Local) || netIds.Contains(AmsNetId.LocalHost);
                List<AmsNetId> remoteIds = new List<AmsNetId>(netIds);
                remoteIds.Remove(AmsNetId.Local);
                remoteIds.Remove(AmsNetId.LocalHost);
                if (containsLocal)
                {
                    // The local system goes through a one-element collection command;
                    // skipWaitForState is the inverse of reinitializeState.
                    using (var changeStateCmd = new AdsWriteControlCommandCollection(
                               netIds: new AmsNetId[] { AmsNetId.Local },
                               port: (int)AmsPort.SystemService,
                               adsState: (AdsStateCommand)(CommandAdsState.tcAdsStRun),
                               skipWaitForState: !reinitializeState,
                               forceSystemControlState: false,
                               tryCount: -1,
                               sleepTime: -1,
                               clearCache: true,
                               retryCount: -1,
                               context: _context))
                    {
                        // Runs synchronously with 50 percent of the progress, and ThrowOnError
                        // stops the method here, before any remote command is created.
                        changeStateCmd.Execute(progress.GetSubProgress(50));
                        changeStateCmd.ThrowOnError();
                    }
                }

                if (remoteIds.Count > 0)
                {
                    // The available share is divided by the number of remote ids, but only one
                    // sub-progress of that size is passed to the whole collection: with 50 percent
                    // available and two remote ids, the collection gets 25.
                    double subProgress = progress.AvailableSubProgressPercentage / remoteIds.Count;
                    var changeStateCmd = new AdsWriteControlCommandCollection(
                        netIds: remoteIds,
                        port: (int)AmsPort.SystemService,
                        adsState: (AdsStateCommand)(CommandAdsState.tcAdsStRun),
                        skipWaitForState: !reinitializeState,
                        forceSystemControlState: false,
                        tryCount: -1,
                        sleepTime: -1,
                        clearCache: true,
                        retryCount: -1,
                        context: _context);
                    // The handler is attached before the task starts so that the finish event is
                    // not missed. The handler also disposes the command, which is why there is no
                    // using here.
                    changeStateCmd.ProcessingFinished += this.command_ExecuteFinished;
                    // The task is not awaited; the method returns at once, and remote errors reach
                    // only the finish handler, not the caller.
                    Task.Run(() => changeStateCmd.Execute(progress.GetSubProgress(subProgress)));
                    
                }
            }
            finally
            {
                // Runs even when the local command throws, and before the remote task has
                // finished.
                progress.ProgressPercentage = 100;
            }
        }
        public void SetLocalSystemToStopMode(IProgressProvider progress)
        {
            this.SetStopMode(new AmsAddress(AmsNetId.Local, AmsPort.SystemService), progress);
        }
        public void SetStopMode(AmsAddress address, IProgressProvider progress)
        {
            try
            {
                // A single stop command for the given address, run on a background task with the
                // full progress and disposed by the finish handler.
                var changeStateCmd = new AdsWriteControlCommand(address, 
                    command: (AdsStateCommand)(ushort)(CommandAdsState.tcAdsStStop), 
                    noReinit: false,
                    noWait: false,
                    pollingRate: -1, 
                    waitTimeout: -1,
                    force: false, 
                    communicationTimeout: -1,
                    context: _context);
                changeStateCmd.ProcessingFinished += this.command_ExecuteFinished;
                Task.Run(() => changeStateCmd.Execute(progress));
            }
            finally
            {
            // Set as soon as the task has been started, not when the device has stopped.
            progress.ProgressPercentage = 100;
            }
        }
        public void SetConfigMode(bool reinitializeState, IProgressProvider progress)
        {
            this.SetConfigMode(this.Addresses, reinitializeState, progress);
        }
        public void SetConfigMode(ICollection<AmsNetId> netIds, bool reinitializeState, IProgressProvider progress)
        {
            try
            {
                bool containsLocal = netIds.Contains(AmsNetId.Local) || netIds.Contains(AmsNetId.LocalHost);
                List<AmsNetId> remoteIds = new List<AmsNetId>(netIds);
                remoteIds.Remove(AmsNetId.Local);
                remoteIds.Remove(AmsNetId.LocalHost);
                if (containsLocal)
                {
                    // Unlike the remote collection below, the local config switch uses a single
                    // command with force set to true, and noReinit is the inverse of
                    // reinitializeState.
                    using (var changeStateCmd = new AdsWriteControlCommand(
                               address: new AmsAddress(AmsNetId.Local, AmsPort.SystemService),
                               command: (AdsStateCommand)(ushort)(CommandAdsState.tcAdsStConfig),
                               noReinit: !reinitializeState,
                               noWait: false,
                               pollingRate: -1,
                               waitTimeout: -1,
                               force: true,
                               communicationTimeout: -1,
                               context: _context))
                    {
                        // Synchronous with half the progress; a failure is thrown before remote
                        // devices are touched.
                        changeStateCmd.Execute(progress.GetSubProgress(50));
                        changeStateCmd.ThrowOnError();
                    }
                }

                if (remoteIds.Count > 0)
                {
                    double subProgress = progress.AvailableSubProgressPercentage / remoteIds.Count;
                    var changeStateCmd = new AdsWriteControlCommandCollection(
                        netIds: remoteIds,
                        port: (int)AmsPort.SystemService,
                        adsState: (AdsStateCommand)(ushort)(CommandAdsState.tcAdsStConfig),
                        skipWaitForState: !reinitializeState,
                        forceSystemControlState: false,
                        tryCount: -1, 
                        sleepTime: -1,
                        clearCache: true, 
                        retryCount: -1,
                        context: _context);
                    
                    changeStateCmd.ProcessingFinished += this.command_ExecuteFinished;
                    Task.Run(() => changeStateCmd.Execute(progress.GetSubProgress(subProgress)));
                }
            }
            finally
            {
                progress.ProgressPercentage = 100;
            }
        }
        public void RestartTwinCAT(IProgressProvider progress)
        {
            this.RestartTwinCAT(this.Addresses, progress);
        }
        public void RestartTwinCAT(ICollection<AmsNetId> netIds, IProgressProvider progress)
        {
            try
            {
                bool containsLocal = netIds.Contains(AmsNetId.Local) || netIds.Contains(AmsNetId.LocalHost);
                List<AmsNetId> remoteIds = new List<AmsNetId>(netIds);
                remoteIds.Remove(AmsNetId.Local);
                remoteIds.Remove(AmsNetId.LocalHost);
                if (containsLocal)
                {
                    // The local restart targets the run state and runs synchronously; the
                    // positional arguments are the same ones used for the remote collection below.
                    using (var restartCommand = new RestartTwinCATCommand(AmsNetId.Local,
                               (AdsStateCommand)(ushort)(CommandAdsState.tcAdsStRun), false, false, -1, -1, true, -1, _context))
                    {
                        restartCommand.Execute(progress.GetSubProgress(50));
                        restartCommand.ThrowOnError();
                    }
                }

                if (remoteIds.Count > 0)
                {
                    double subProgress = progress.AvailableSubProgressPercentage / remoteIds.Count;
                    var restartCommand = new RestartTwinCATCommandCollection(remoteIds, (AdsStateCommand)(CommandAdsState.tcAdsStRun), false, false, -1, -1, true, -1, _context);
                    
                    restartCommand.ProcessingFinished += this.command_ExecuteFinished;
                    // Started without awaiting, like the run and config switches; errors surface
                    // only through the finish handler.
                    Task.Run(() => restartCommand.Execute(progress.GetSubProgress(subProgress)));
                    
                }
            }
            finally
            {
                progress.ProgressPercentage = 100;
            }
        }
        void command_ExecuteFinished(object? sender, ProcessingFinishedEventArgs a)
        {
            // The cast runs before the try, so arguments of another type throw here and the
            // command is not disposed.
            AsyncProcessingFinishedEventArgs asyncEvent = (AsyncProcessingFinishedEventArgs)a;
            try
            {
                // Only an Error result is reported: for a collection, each sub-command exception
                // is traced with event id 100 and reported; otherwise the command's own exception
                // is.
                if (asyncEvent.Result == CommandResult.Error)
                {
                    if (a.Command is CommandCollection)
                    {
                        foreach (Exception ex in (a.Command as CommandCollection)!.SubCommandExceptions)
                        {
                            SystemServiceModule.Trace.TraceEvent(TraceEventType.Error, 100, ex.Message);
                            TwinCAT.Utilities.Report.ReportError(ex);
                        }
                    }
                    else
                    {
                        SystemServiceModule.Trace.TraceEvent(TraceEventType.Error, 100, asyncEvent.Command.Exception!.Message);
                        TwinCAT.Utilities.Report.ReportError(a.Command.Exception);
                    }
                }
            }
            finally
            {
                // The command is disposed here even if tracing or reporting throws, since the
                // methods that started it do not dispose it.
                asyncEvent.AsyncCommand.Dispose();
            }
        }
        public void ShutDown(ICollection<AmsNetId> netIds, bool reboot, IProgressProvider progress)
        {
            // Shuts down, or reboots when reboot is true, every given NetId with zero delay and
            // zero age, with no local or remote split, and runs synchronously.
            Command cmd = new ShutDownCommand(
                netIds, 
                TimeSpan.Zero, 
                reboot, 
                forceImmediateRestart: false,
                age: TimeSpan.Zero, 
                context: _context);
            cmd.Execute(progress);
            // A failed shutdown is thrown to the caller instead of going to the finish handler.
            cmd.ThrowOnError();
        }
        public void StartRemoteProcess(ICollection<AmsNetId> netIds, StartProcessCommandInfo commandInfo, IProgressProvider progress)
        {
            // Runs synchronously with the shared context, and a failure is thrown to the caller.
            Command cmd = new StartRemoteProcessCommand(netIds, commandInfo, _context);
            cmd.Execute(progress);
            cmd.ThrowOnError();
        }
    }
}
