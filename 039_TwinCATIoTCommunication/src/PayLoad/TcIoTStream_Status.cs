/*
 * Carries a stream's status text, the report time, the time the status last changed and a message
 * count as JSON, with both times written in a fixed millisecond-and-offset format. SetStatus is
 * the update path: it stamps the current time on every call and moves the change time only when
 * the text really differs.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using System;

namespace TwinCAT.IoT.Communication.PayLoad
{
    internal class StatusTimeConverter : IsoDateTimeConverter
    {
        /// <summary>
        /// Sets the format on the base converter so both status times serialize with three
        /// fractional digits and a UTC offset, ending for example in .123+02:00.
        /// </summary>
        public StatusTimeConverter() : base()
        {
            DateTimeFormat = TcIoTStream_Status.TimeFormat;
        }
    }

    public class TcIoTStream_Status : JsonPayload
    {
        public const string TimeFormat = "yyyy-MM-ddTHH:mm:ss.fffzzz";

        public TcIoTStream_Status() : base()
        {
            ApplyDefaults();
        }
        public TcIoTStream_Status(string status) : this()
        {
            Status = status;
        }

        public TcIoTStream_Status(byte[] data):base(data)
        {
            // Defaults come first so fields missing from the JSON keep the current time and an
            // empty status instead of type defaults.
            ApplyDefaults();
            //if payload is a JSON
            if (!string.IsNullOrEmpty(JsonString))
            {
                JsonConvert.PopulateObject(JsonString, this);
                return;
            }

            throw new ArgumentException("Data is not a valid JSON string (TcIoTStream_Status).", nameof(data));
        }

        private void ApplyDefaults()
        {
            Status = string.Empty;
            CurrentTime = DateTimeOffset.Now;
            StatusChangeTime = DateTimeOffset.Now;
            MessageCount = 0;
        }

        [JsonProperty(PropertyName = "status")]
        public string Status { get; set; }
        [JsonProperty(PropertyName = "currentTime")]
        [JsonConverter(typeof(StatusTimeConverter))]
        public DateTimeOffset CurrentTime { get; set; }
        [JsonProperty(PropertyName = "statusChangeTime")]
        [JsonConverter(typeof(StatusTimeConverter))]
        public DateTimeOffset StatusChangeTime { get; set; }
        [JsonProperty(PropertyName = "messageCount")]
        public long MessageCount { get; set; }

        public void SetStatus(string status)
        {
            // capture the system time once
            DateTimeOffset now = DateTimeOffset.Now;

            // update the status change time, but only if the status changed
            if (string.Compare(Status, status, StringComparison.Ordinal) != 0)
            {
                // Ordinal comparison: calling with "Running" twice only refreshes CurrentTime,
                // while switching to "Stopped" sets both times to the same captured instant.
                StatusChangeTime = now;
            }

            Status = status;
            CurrentTime = now;
        }

        protected override void OnDispose()
        {
            Status = null;
            MessageCount = 0;
        }
    }
}
