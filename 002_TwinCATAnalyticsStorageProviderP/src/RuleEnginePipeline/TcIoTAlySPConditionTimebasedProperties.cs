using System;

namespace TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline
{
    /// <summary>
    /// Settings for conditions triggered by clock time, either continuous intervals or absolute
    /// dates and times.
    /// </summary>
    public class TcIoTAlySPConditionTimebasedProperties : TcIoTAlySPRuleNodePropertiesBase
    {
        /// <summary>
        /// Defines absolute or continuous times
        /// </summary>
        public TcIoTAlySPConditionTimebasedTypes ConditionType { get; set; }

        /// <summary>
        /// Defines invervall or once
        /// </summary>
        public TcIoTAlySPConditionDuration ConditionDuration { get; set; }

        /// <summary>
        /// Interval count in ContinousIntervalTimeUnit; default is every 1 hour.
        /// </summary>
        public int ContinousInvervalNumber { get; set; } = 1;


        /// <summary>
        /// storing the selected time unit
        /// </summary>
        public TcIoTAlySPTimeIntervals ContinousIntervalTimeUnit { get; set; } = TcIoTAlySPTimeIntervals.Hours;

        /// <summary>
        /// Bit mask of WeekdayValues flags, e.g. Monday|Friday = 1 + 16 = 17.
        /// </summary>
        public int WeekdayChecked { get; set; }
        
        #region Properties for AbsoluteTime
        /// <summary>
        /// day number defines the day of the month in combination with checked month monthday ooptions
        /// </summary>
        public int Day { get; set; } = 1;

        /// <summary>
        /// One specific time in the day which should be checked if the time is over the
        /// defined absolute time.
        /// </summary>
        public TimeSpan AbsoluteTime { get; set; }

        /// <summary>
        /// The exact duration to stay over the condition time 
        /// </summary>
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// Bit mask of MonthValues flags, e.g. January|December = 1 + 2048 = 2049.
        /// </summary>
        public int MonthChecked { get; set; }

        /// <summary>
        /// Store the index for dayOfm day of week option
        /// </summary>
        public TcIoTAlySPConditionDurationMonthDay MonthSelection { get; set;  }

        /// <summary>
        /// Store the weekday for dayOfm day of week option
        /// </summary>
        public WeekdayIndex WeekDayIndex { get; set; }
        #endregion

    }

    /// <summary>
    /// One bit per weekday for WeekdayChecked; all days set is 127.
    /// </summary>
    public class WeekdayValues
    {
        public const int MondayChecked = 1;

        public const int TuesdayChecked = 2;

        public const int WednesdayChecked = 4;

        public const int ThursdayChecked = 8;

        public const int FridayChecked = 16;

        public const int SaturdayChecked = 32;

        public const int SundayChecked = 64;
    }

    /// <summary>
    /// One bit per month for MonthChecked; all months set is 4095.
    /// </summary>
    public class MonthValues
    {
        public const int JanuaryChecked = 1;

        public const int FebruaryChecked = 2;

        public const int MarchChecked = 4;

        public const int AprilChecked = 8;

        public const int MayChecked = 16;

        public const int JuneChecked = 32;

        public const int JulyChecked = 64;

        public const int AugustChecked = 128;

        public const int SeptemberChecked = 256;

        public const int OctoberChecked = 512;

        public const int NovemberChecked = 1024;

        public const int DecemberChecked = 2048;

    }
}
