/*
 * Describes one record by name, alias, numeric ID, start and end times as file-time ticks, and a
 * data file count, with an end of -1 meaning no end yet.
 */
using System;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
	public class RecordInfo
	{
		public RecordInfo(string name)
			: this(string.Empty, name)
		{ }

		public RecordInfo(string alias, string name)
		{
			Alias = alias;
			RecordName = name; 
			RecordID = 1;
			int id;
			// The ID is the number left after removing every "RECORD" from the upper-cased name,
			// e.g. "Record12" → "12" → 12; otherwise it stays 1. A null name throws here.
			if (int.TryParse(name.ToUpper().Replace("RECORD", ""), out id))
			{
				RecordID = id;
			}
			StartTimestampTicks = 0;
			EndTimestampTicks = -1;
			DataFileCount = 0;
		}

		public RecordInfo(long id, string alias, string name)
		{
			Alias = alias;
			RecordName = name;
			RecordID = id;
			StartTimestampTicks = 0;
			EndTimestampTicks = -1;
			DataFileCount = 0;
		}

		public string RecordName { get; }
		public string Alias { get; set; }
		public long StartTimestampTicks { get; set; }
		public long EndTimestampTicks { get; set; }
		public int DataFileCount { get; set; }
		public long RecordID { get; set; }

		public override string ToString()
		{
			// Both timestamps are read as Windows file times and shown in local time; a negative end is shown as empty.
			string end = EndTimestampTicks < 0 ? string.Empty : DateTime.FromFileTime(EndTimestampTicks).ToString("dd.MM.yyyy HH:mm:ss.fff");
			return $"{RecordName} ({DateTime.FromFileTime(StartTimestampTicks).ToString("dd.MM.yyyy HH:mm:ss.fff")} - {end})";
		}
	}
}
