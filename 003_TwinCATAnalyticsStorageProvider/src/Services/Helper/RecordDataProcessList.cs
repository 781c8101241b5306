/*
 * Keeps the list of RecordDataProcess recorders, created from record commands and found by topic,
 * recorder, symbol layout and alias. Create wires a recorder's events but does not add it, so the
 * caller must then call Add. When a recorder raises RecordingDone, it is closed, unsubscribed and
 * removed from the list under the lock, so finished recorders drop out without help from the
 * owner. Stop and CancelAll only call Stop on recorders and do not remove them.
 */
using TwinCAT.Analytics.StorageProvider.Process;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.IoT.Communication.PayLoad;

namespace TwinCAT.Analytics.StorageProvider.Services.Helper
{
    internal class RecordDataProcessList
    {
        private object objRecordDataListLock = new();
        private List<RecordDataProcess> RecorderList = new List<RecordDataProcess>();
        /// <summary>
        /// Exposes the underlying list directly, without taking the lock.
        /// </summary>
        public IEnumerable<RecordDataProcess> Items { get => RecorderList; }
        public RecordingStartUpMode RecordStartUpMode { get; set; }

        /// <summary>
        /// Null entries are skipped, and each remaining recorder is told to stop while the lock is
        /// held.
        /// </summary>
        public void CancelAll()
        {
            lock (objRecordDataListLock)
            {
                foreach (var recorder in RecorderList)
                {
                    if (recorder != null)
                    {
                        recorder.Stop();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first recorder whose command matches all four fields, or null.
        /// </summary>
        public RecordDataProcess? Find(TcIoTAlySPRecordData_Cmd cmd)
        {
            lock (objRecordDataListLock)
            {
                return RecorderList.Find(r => r.Command.Topic == cmd.Topic && r.Command.Recorder == cmd.Recorder &&
                                                  r.Command.SymbolLayout == cmd.SymbolLayout &&
                                                  r.Command.Alias == cmd.Alias);
            }
        }

        public RecordDataProcess Create(IoT.TcIoTCommunication communication, IDataStorage storage, TcIoTAlySPRecordData_Cmd cmd)
        {
            var recorder = new RecordDataProcess(communication, storage, cmd);
            recorder.RecordingDone += RecordData_RecordingDone;
            recorder.RecordingStartRunning += RecordData_RecordingStartRunning;
            return recorder;
        }

        public void Add(RecordDataProcess process)
        {
            lock (objRecordDataListLock)
            {
                RecorderList.Add(process);
            }
        }

        public void Stop(TcIoTAlySPRecordData_Cmd cmd)
        {
            var process = Find(cmd);
            if (process != null)
            {
                process.Stop();
            }
        }

        private void RecordData_RecordingDone(object? sender, EventArgs e)
        {
            // Senders that are not a RecordDataProcess are ignored.
            var recording = sender as RecordDataProcess;
            if (recording != null)
            {
                recording.Close();
                recording.RecordingDone -= RecordData_RecordingDone;
                recording.RecordingStartRunning -= RecordData_RecordingStartRunning;
                lock (objRecordDataListLock)
                {
                    RecorderList.Remove(recording);
                }
            }
        }

        /// <summary>
        /// Subscribed in Create and unsubscribed on completion, but it does nothing.
        /// </summary>
        private void RecordData_RecordingStartRunning(object? sender, EventArgs e)
        {
        }
    }
}
