/*
 * Holds the settings of a historical input node. These are whether all data is used, an amount
 * made of a count and a time unit, and whether data is removed. The defaults are all data, 1,
 * Minutes and no removal. The count and unit are kept even while all data is selected. Setters
 * only assign values and do no range checks, so a count of zero or less is accepted.
 */
namespace TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline
{
    public class TcIoTAlySPHistoricalInputProperties : TcIoTAlySPRuleNodePropertiesBase
    {
        /// <summary>
        /// Defines if all historical data should be provided
        /// </summary>
        private bool _AllDataChecked = true;

        public bool AllDataChecked
        {
            get
            {
                return _AllDataChecked;
            }
            set
            {
                if (this._AllDataChecked  != value)
                {
                    _AllDataChecked = value;
                }
            }
        }

        /// <summary>
        /// if the historical data is not provided, here the user can
        /// select the number of data and the time
        /// </summary>
        private int _SelectedDataNumber = 1;

        public int SelectedDataNumber
        {
            get
            {
                return _SelectedDataNumber;
            }
            set
            {
                if (this._SelectedDataNumber != value)
                {
                    _SelectedDataNumber = value;
                }
            }
        }

        /// <summary>
        /// Together with the count this forms an amount, so the defaults mean 1 minute.
        /// </summary>
        private TcIoTAlySPTimeIntervals _SelectedTimeUnit = TcIoTAlySPTimeIntervals.Minutes;
        public TcIoTAlySPTimeIntervals SelectedTimeUnit
        {
            get
            {
                return _SelectedTimeUnit;
            }
            set
            {
                if (this._SelectedTimeUnit != value)
                {
                    _SelectedTimeUnit = value;
                }
            }
        }

        /// <summary>
        /// Data removal is off unless it is switched on explicitly.
        /// </summary>
        private bool _RemoveData = false;
        public bool RemoveData
        {
            get
            {
                return _RemoveData;
            }
            set
            {
                if (this._RemoveData != value)
                {
                    _RemoveData = value;
                }
            }
        }
    }
}
