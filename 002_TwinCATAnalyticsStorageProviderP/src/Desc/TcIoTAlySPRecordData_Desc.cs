/*
 * Wraps a list of recordings as a JSON payload. Each Record pairs start and end timestamps, a
 * state and IDs with the TcIoTAlySPRecordData_Cmd that describes it, and takes its name and symbol
 * layout from that command when they are not given. Record equality rests on RecordDataGuid, the
 * timestamps, the status and the command. RecordDataGuidComparer matches on RecordDataGuid alone,
 * for lookups by that GUID. Disposing the payload disposes every Record, and each Record in turn
 * disposes its command.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Newtonsoft.Json;

using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;

namespace TwinCAT.Analytics.StorageProvider.Payload.Desc
{
    public class TcIoTAlySPRecordData_Desc : JsonPayload
    {
        public TcIoTAlySPRecordData_Desc(bool encrypted = false) : base(encrypted)
        {
            Recordings = new List<Record>();
        }

        public TcIoTAlySPRecordData_Desc(byte[] data, bool encrypted = false) : this(encrypted)
        {
            Init(data);
        }

        [JsonProperty(PropertyName = "recordings")]
        public List<Record> Recordings { get; set; }

        protected override void OnDispose()
        {
            if (Recordings != null)
            {
                foreach (var item in Recordings)
                {
                    item.Dispose();
                }

                Recordings.Clear();
                Recordings = null;
            }
        }

        public class Record : IDisposable
        {


            [JsonProperty(PropertyName = "startTimestamp")]
            public long StartTimestamp;
            [JsonProperty(PropertyName = "endTimestamp")]
            public long EndTimestamp;
            [JsonProperty(PropertyName = "record")]
            public TcIoTAlySPRecordData_Cmd Cmd;
            [JsonProperty(PropertyName = "status")]
            public RecordingState Status;
            [JsonProperty(PropertyName = "recordDataGuid")]
            public Guid RecordDataGuid;
            [JsonProperty(PropertyName = "recordId")]
            public long RecordID;
            [JsonProperty(PropertyName = "recordName")]
            public string RecordName;
            [JsonProperty(PropertyName = "symbolLayout")]
            public Guid SymbolLayout;
            /// <summary>
            /// Creates a fresh command and chains on: end 0, state Initializing, record ID -1, and
            /// name and layout copied from that new command.
            /// </summary>
            public Record() : this(0, new TcIoTAlySPRecordData_Cmd(), Guid.Empty)
            {
            }

            public Record(long start, TcIoTAlySPRecordData_Cmd cmd, Guid recrodDataGuid) : this(start, 0, cmd, recrodDataGuid, RecordingState.Initializing, -1)
            {
            }

            /// <summary>
            /// cmd must be non-null whenever recordName is "" or symbolLayout is default, because
            /// those cases read cmd.RecordName and cmd.SymbolLayout.
            /// </summary>
            public Record(long start, long end, TcIoTAlySPRecordData_Cmd cmd, Guid recrodDataGuid, RecordingState state, long recordID, string recordName = "", Guid symbolLayout = default)
            {
                StartTimestamp = start;
                EndTimestamp = end;
                Cmd = cmd;
                RecordDataGuid = recrodDataGuid;
                Status = state;
                RecordID = recordID;
                // Example: a recordName of "" takes cmd.RecordName, while any other string, even
                // whitespace, is kept as passed.
                RecordName = recordName != "" ? recordName : cmd.RecordName;
                SymbolLayout = symbolLayout != default ? symbolLayout : cmd.SymbolLayout;
            }

            /// <summary>
            /// Resets the timestamps and the GUID and disposes the command; RecordID, RecordName,
            /// Status and SymbolLayout keep their values.
            /// </summary>
            public void Dispose()
            {
                StartTimestamp = 0;
                EndTimestamp = 0;

                if (Cmd != null)
                {
                    Cmd.Dispose();
                }

                Cmd = null;
                RecordDataGuid = Guid.Empty;
            }

            /// <summary>
            /// Two null commands count as equal and exactly one null as unequal; otherwise the
            /// command's own Equal decides. RecordID, RecordName and SymbolLayout are not compared.
            /// </summary>
            public override bool Equals(object? obj)
            {
                if (!(obj is Record other))
                {
                    return false;
                }

                bool cmdEqual;
                if (Cmd == null && other.Cmd == null)
                {
                    cmdEqual = true;
                }
                else if (Cmd == null || other.Cmd == null)
                {
                    cmdEqual = false;
                }
                else
                {
                    cmdEqual = Cmd.Equal(other.Cmd, false, true);
                }

                return RecordDataGuid.Equals(other.RecordDataGuid)
                    && StartTimestamp.Equals(other.StartTimestamp)
                    && EndTimestamp.Equals(other.EndTimestamp)
                    && other.Status == Status
                    && cmdEqual;
            }

            /// <summary>
            /// Uses only RecordDataGuid, which Equals also requires to match, so equal records
            /// always hash alike.
            /// </summary>
            public override int GetHashCode()
            {
                return RecordDataGuid.GetHashCode();
            }

            /// <summary>
            /// Builds a new command from Cmd.RawData, so the clone does not share the command
            /// object; Cmd must not be null here.
            /// </summary>
            public Record Clone()
            {
                return new Record(StartTimestamp, EndTimestamp, new TcIoTAlySPRecordData_Cmd(Cmd.RawData, false), RecordDataGuid, Status, RecordID, RecordName, SymbolLayout);
            }

        }

        public class RecordDataGuidComparer : IEqualityComparer<Record>
        {
            /// <summary>
            /// Returns false when either side is null, including when both are null.
            /// </summary>
            public bool Equals(Record? x, Record? y)
            {
                if (x == null || y == null)
                {
                    return false;
                }

                return x.RecordDataGuid == y.RecordDataGuid;
            }

            /// <summary>
            /// Consistent with the Equals above, the hash uses only RecordDataGuid.
            /// </summary>
            public int GetHashCode([DisallowNull] Record obj)
            {
                return obj.RecordDataGuid.GetHashCode();
            }
        }
    }
}
