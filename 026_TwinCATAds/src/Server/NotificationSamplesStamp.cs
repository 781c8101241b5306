using System;
using System.ComponentModel;

namespace TwinCAT.Ads.Server
{
    /// <summary>
    /// Native notification sample data of one stamp
    /// </summary>
    public sealed class NotificationSamplesStamp
    {
        DateTimeOffset _timeStamp;
        NotificationDataSample[] _notificationSamples;

        #region constructors

        /// <summary>
        /// Native notification sample data of one stamp
        /// </summary>
        /// <param name="timestamp"></param>
        /// <param name="samples"></param>
        public NotificationSamplesStamp(DateTimeOffset timestamp, NotificationDataSample[] samples)
        {
            _timeStamp = timestamp;
            // The array is kept by reference, not copied, so later changes by the caller show
            // through NotificationSamples. A null array makes the count properties throw.
            _notificationSamples = samples;
        }

        /// <summary>
        /// Native notification sample data of one stamp
        /// </summary>
        /// <param name="samples"></param>
        public NotificationSamplesStamp(NotificationDataSample[] samples)
        {
            // Without an explicit timestamp, the stamp takes the current UTC time.
            _timeStamp = DateTimeOffset.UtcNow;
            _notificationSamples = samples;
        }

        #endregion constructors

        #region Properties

        /// <summary>
        /// Timestamp
        /// </summary>
        public DateTimeOffset TimeStamp => _timeStamp;

        /// <summary>
        /// Number of samples in this Stamp
        /// </summary>
        [Obsolete("Use NotificationSamplesStamp.SamplesCount instead!"), EditorBrowsable(EditorBrowsableState.Never)]
        public int NumSamples => _notificationSamples.Length;


        /// <summary>
        /// Number of samples in this Stamp
        /// </summary>
        public int SamplesCount => _notificationSamples.Length;

        /// <summary>
        /// Native sample data
        /// </summary>
        public NotificationDataSample[] NotificationSamples => _notificationSamples;
        #endregion Properties
    }
}
