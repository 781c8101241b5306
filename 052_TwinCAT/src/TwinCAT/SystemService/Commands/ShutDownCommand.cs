using System.Buffers.Binary;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ads;

namespace TwinCAT.SystemService.Commands
{
    /// <summary>
    /// Shuts systems down or reboots them: an ADS write control with the state
    /// <see cref="AdsState.Shutdown"/> to each system service, device state 1 for a reboot and 0 for a
    /// shutdown, with the delay in seconds (4 bytes) as data.
    /// </summary>
    public class ShutDownCommand : SystemServiceTargetsCommand
    {
        private readonly TimeSpan _delay;
        private readonly bool _reboot;
        private readonly bool _forceImmediateRestart;
        private readonly TimeSpan _age;

        public ShutDownCommand(ICollection<AmsNetId> netIds, TimeSpan delay, bool reboot, bool forceImmediateRestart, TimeSpan age, SystemServiceContext context)
            : base("ShutDownCommand", netIds, context)
        {
            _delay = delay;
            _reboot = reboot;
            _forceImmediateRestart = forceImmediateRestart;
            _age = age;
        }

        /// <summary>Shuts the systems down (or reboots them) after <paramref name="delay"/> seconds.</summary>
        public ShutDownCommand(ICollection<AmsNetId> netIds, int delay, bool reboot, SystemServiceContext context)
            : this(netIds, TimeSpan.FromSeconds(delay), reboot, false, TimeSpan.Zero, context)
        {
        }

        public bool Reboot => _reboot;

        public TimeSpan Delay => _delay;

        /// <summary>Gets whether the delay is skipped (sent as 0).</summary>
        public bool ForceImmediateRestart => _forceImmediateRestart;

        /// <summary>Gets the age a request may have; kept for the caller, the request carries none.</summary>
        public TimeSpan Age => _age;

        protected override Task<ResultAds> OnRequestAsync(AdsConnection connection, CancellationToken cancel)
        {
            byte[] data = new byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(data, _forceImmediateRestart ? 0u : (uint)_delay.TotalSeconds);
            return connection.WriteControlAsync(AdsState.Shutdown, (ushort)(_reboot ? 1 : 0), data, cancel);
        }
    }
}
