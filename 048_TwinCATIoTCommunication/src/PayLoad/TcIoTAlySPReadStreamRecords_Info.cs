/*
 * Holds the list of recordings of a stream as a JSON payload, each entry an ID, alias and a start
 * and end timestamp. Two extension methods sort such a list by ID and select the part of a record
 * that overlaps a requested time window.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TwinCAT.IoT.Communication.PayLoad
{
    public static class RecordTimestampsExtension
    {
		/// <summary>
		/// Sorts in place by ascending RecordID, placing null entries first.
		/// </summary>
		public static void SortById(this List<RecordTimestamps> Records)
		{	
			Records.Sort(delegate (RecordTimestamps rec1, RecordTimestamps rec2)
			{
				if (rec1 == null && rec2 == null) return 0;
				else if (rec1 == null) return -1;   // rec1 zuerst
				else if (rec2 == null) return 1;	// rec2 zuerst
				else return rec1.RecordID.CompareTo(rec2.RecordID);
			});
		}

		/// <summary>
		/// If either bound is DateTime's default, returns the first record or null for an empty
		/// list. Otherwise both bounds are turned into UTC file times and the first record whose
		/// range overlaps them is returned as a new, clipped object: a record from 100 to 200 with
		/// a request from 150 to 300 gives 150 to 200. Touching ends count as overlap. Null is
		/// returned if none overlaps.
		/// </summary>
		public static RecordTimestamps FindFirstRecord(this List<RecordTimestamps> Records, DateTime StartTime, DateTime EndTime)
		{
			//no time
			if (StartTime == default(DateTime) || EndTime == default(DateTime))
			{
				return Records.FirstOrDefault();
			}

			Int64 startTime = StartTime.ToFileTimeUtc();
			Int64 endTime = EndTime.ToFileTimeUtc();


			foreach (RecordTimestamps record in Records)
			{
				//Ist Record Timestamp enthalten
				if (endTime >= record.StartTimestamp && startTime <= record.EndTimestamp)
				{
					return new RecordTimestamps(record.RecordAlias, record.RecordID, Math.Max(record.StartTimestamp, startTime), Math.Min(record.EndTimestamp, endTime));
				}
			}
			return null;
		}
	}

	public class RecordTimestamps : IDisposable
	{
		[JsonProperty(PropertyName = "id")]
		public int RecordID;

		[JsonProperty(PropertyName = "alias")]
		public string RecordAlias;

		[JsonProperty(PropertyName = "startTimestamp")]
		public Int64 StartTimestamp;

		[JsonProperty(PropertyName = "endTimestamp")]
		public Int64 EndTimestamp;

		public RecordTimestamps(string alias, int id, Int64 start, Int64 end)
		{
			RecordAlias = alias;
			RecordID = id;
			StartTimestamp = start;
			EndTimestamp = end;
		}

		public void Dispose()
		{
			RecordID = 0;
			RecordAlias = null;
			StartTimestamp = 0;
			EndTimestamp = 0;
		}

		public override string ToString()
		{
			try
			{
				// Timestamps are read as file times; one that DateTime cannot represent throws and
				// the catch returns only the alias.
				string start = DateTime.FromFileTime(StartTimestamp).ToString("dd.MM.yyyy HH:mm:ss.fff");
				string end = DateTime.FromFileTime(EndTimestamp).ToString("dd.MM.yyyy HH:mm:ss.fff");
				return $"[{RecordID}] \"{RecordAlias}\" ({start} - {end})";
			}
			catch
			{
				return RecordAlias;
			}
		}
	}

	public class TcIoTAlySPReadStreamRecords_Info : JsonPayload
	{
		public TcIoTAlySPReadStreamRecords_Info() : base()
		{
			RecordCountAll = 0;
			RecordCount = 0;
			Records = new List<RecordTimestamps>();
		}

		/// <summary>
		/// Populates the counts and the record list from the JSON text of the bytes.
		/// </summary>
		public TcIoTAlySPReadStreamRecords_Info(Byte[] data) : base(data, false)
		{
			JsonConvert.PopulateObject(JsonString, this);
		}

		/* PROPERTIES ================================================== */
		[JsonProperty(PropertyName = "recordCountAll")]
		public int RecordCountAll{ get; set; }

		[JsonProperty(PropertyName = "recordCount")]
		public int RecordCount { get; set; }

		[JsonProperty(PropertyName = "records")]
		public List<RecordTimestamps> Records { get; set; }


		/* Methods */
		protected override void OnDispose()
		{
			RecordCountAll = 0;
			RecordCount = 0;
			
			if (Records != null)
			{
				foreach (RecordTimestamps rec in Records)
				{
					rec.Dispose();
				}
				Records.Clear();
				Records = null;
			}
		}
	}
}
