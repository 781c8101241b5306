using System;
using System.Collections.Generic;
using System.Linq;

namespace TwinCAT.IoT.Communication.DataBase
{
    /// <summary>
    /// Builds the records of a recording from its data files, appended in the order of their start
    /// times: a file joins the last record when it has the same record name and starts no later
    /// than one cycle time plus the record generation margin after the record's end.
    /// </summary>
    public class RecordListCreator
    {
        private readonly bool withFileList;
        private readonly long marginTicks;
        private readonly List<Record> records = new List<Record>();

        private RecordListCreator(bool withFileList, long recordGenerationMargin_ns)
        {
            this.withFileList = withFileList;
            // ns to file time ticks (100 ns); a negative margin counts as none
            marginTicks = Math.Max(0, recordGenerationMargin_ns) / 100;
        }

        public static RecordListCreator CreateNew(bool withFileList, long recordGenerationMargin_ns)
        {
            return new RecordListCreator(withFileList, recordGenerationMargin_ns);
        }

        public void Append(long start, long stop, long cycleTime, string recordName, string fileName)
        {
            Record last = records.LastOrDefault();
            if (last != null && last.RecordName == recordName && start - last.EndTimestamp <= cycleTime + marginTicks)
            {
                last.EndTimestamp = Math.Max(last.EndTimestamp, stop);
                last.FileList?.Add(fileName);
            }
            else
            {
                records.Add(new Record((uint)records.Count + 1, start, stop, recordName,
                    withFileList ? new List<string> { fileName } : null));
            }
        }

        public List<Record> ToList()
        {
            return records.ToList();
        }
    }
}
