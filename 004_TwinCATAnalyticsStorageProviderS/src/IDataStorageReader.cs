/*
 * Contract for a disposable consumer of streamed data. It limits chunk size and sample counts, and
 * it can be started, paused, continued, restarted at a timestamp or cancelled. Canceled and
 * PausedReading expose its current state.
 */
using System;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
    public interface IDataStorageReader : IDisposable
    {
        event EventHandler<TraceMsgEventArgs> TraceMsgSend;

        int MaxStreamDataLengthKB { get; set; }
        int MaxStreamSampleCountFrom { get; set; }
        int MaxStreamSampleCountTo { get; set; }
        int MaxStreamSampleCountStep { get; set; }

        int SendDuration_ms { get; set; }

        bool Canceled { get; }

        bool PausedReading { get; }

        TcIoTBinaryStreamHeader Header { get; set; }

        void Start(long userSampleTime);

        void Cancel();

        void Restart(long restartTimestamp, long userSampleTime);

        void Pause();

        void Continue();

        void AddStreams(TcIoTStream stream);
    }
}
