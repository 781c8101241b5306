using System;
using System.Threading;
using System.Threading.Tasks;

namespace TwinCAT.Analytics.StorageProvider.Server.Services.Helper
{
    /// <summary>
    /// One historical stream published on the external broker through a shared client slot: sends
    /// its description, device description and symbol info, and tracks what the broker has
    /// received. A stream whose description was sent but whose symbol info is not confirmed may be
    /// claimed once for a resend; the claim ends when symbol info is sent or the connection is lost.
    /// </summary>
    public class HistStreamInfo : IDisposable
    {
        /// <summary>Failed sends in a row after which a send reports that the retries are exceeded.</summary>
        private const int MaxSendRetries = 5;

        private int _failedSends;
        private volatile bool _descSent;
        private volatile bool _symbolInfoSent;
        private int _resendClaimed;
        private int _removalRequested;

        public HistStreamInfo(HistStreamClientSlot slot, Guid storageGuid, long histStreamID, int descUpdateIntervalMs = Settings.ASPConfigSettings_V2.DefaultHistStreamDescUpdateIntervalMs)
        {
            Slot = slot;
            StorageGuid = storageGuid;
            HistStreamID = histStreamID;
            DescUpdateIntervalMs = descUpdateIntervalMs;
        }

        public HistStreamClientSlot Slot { get; }
        public Guid StorageGuid { get; }
        public long HistStreamID { get; }
        public int DescUpdateIntervalMs { get; }
        public bool Connected => Slot?.Connected ?? false;

        /// <summary>Raised once after RequestRemoval: the stream can be removed from the broker.</summary>
        public event EventHandler StreamRemovalReady;

        public async Task<(int Result, bool MaxRetriesExceeded)> TrySendStreamDescriptionAsync(byte[] payload)
        {
            var result = await Send(() => Slot.SendHistStreamDescriptionAsync(HistStreamID, payload));
            if (result.Result == 0)
                _descSent = payload.Length > 0;
            return result;
        }

        public Task<(int Result, bool MaxRetriesExceeded)> TrySendDeviceDescriptionAsync(byte[] payload) =>
            Send(() => Slot.SendDeviceDescriptionAsync(HistStreamID, payload));

        public async Task<(int Result, bool MaxRetriesExceeded)> TrySendSymbolInfoAsync(byte[] payload)
        {
            var result = await Send(() => Slot.SendStreamSymbolInfoAsync(HistStreamID, payload));
            if (result.Result == 0 && payload.Length > 0)
            {
                _symbolInfoSent = true;
                Interlocked.Exchange(ref _resendClaimed, 0);
            }
            return result;
        }

        /// <summary>True once when the description is on the broker but its symbol info is not.</summary>
        public bool TryClaimSymbolInfoResend() =>
            _descSent && !_symbolInfoSent && Interlocked.CompareExchange(ref _resendClaimed, 1, 0) == 0;

        /// <summary>What the broker held is unknown after a lost connection: everything is sent anew.</summary>
        public void OnConnectionLost()
        {
            _descSent = false;
            _symbolInfoSent = false;
            Interlocked.Exchange(ref _resendClaimed, 0);
        }

        public void RequestRemoval()
        {
            if (Interlocked.Exchange(ref _removalRequested, 1) == 0)
                StreamRemovalReady?.Invoke(this, EventArgs.Empty);
        }

        private async Task<(int Result, bool MaxRetriesExceeded)> Send(Func<Task<int>> send)
        {
            if (Slot == null)
                return (-1, false);
            int result;
            try
            {
                result = await send();
            }
            catch (Exception)
            {
                result = -1;
            }
            if (result == 0)
            {
                Interlocked.Exchange(ref _failedSends, 0);
                return (0, false);
            }
            return (result, Interlocked.Increment(ref _failedSends) >= MaxSendRetries);
        }

        public void Dispose()
        {
            StreamRemovalReady = null;
        }
    }
}
