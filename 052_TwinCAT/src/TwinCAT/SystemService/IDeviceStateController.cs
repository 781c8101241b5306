/*
 * Declares commands that switch devices between config and run mode, restart TwinCAT, shut down
 * and start remote processes. Overloads that take an ICollection of AmsNetId name their targets
 * explicitly; the others take no target.
 */
using System.Collections.Generic;
using TwinCAT.Ads;
using TwinCAT.Core;

namespace TwinCAT.SystemService
{
    /// <summary>
    /// Exposes methods for device control
    /// </summary>
    public interface IDeviceStateController
    {
        void SetConfigMode(bool reinitializeState, IProgressProvider progress);
        void SetConfigMode(ICollection<AmsNetId> netIds, bool reinitializeState, IProgressProvider progress);
        void SetRunMode(bool reinitializeState, IProgressProvider progress);
        void SetRunMode(ICollection<AmsNetId> netIds, bool reinitializeState, IProgressProvider progress);
        /// <summary>
        /// ShutDown and StartRemoteProcess have no form without netIds. Every member requires
        /// progress, with no default.
        /// </summary>
        void ShutDown(ICollection<AmsNetId> netIds, bool reboot, IProgressProvider progress);
        void RestartTwinCAT(ICollection<AmsNetId> netIds, IProgressProvider progress);
        void RestartTwinCAT(IProgressProvider progress);
        void StartRemoteProcess(ICollection<AmsNetId> netIds, StartProcessCommandInfo commandInfo, IProgressProvider progress);
    }
}
