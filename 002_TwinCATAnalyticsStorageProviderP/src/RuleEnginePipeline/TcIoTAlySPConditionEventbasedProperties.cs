/*
 * Holds the settings of an event-based condition node. These are the checked symbol, the
 * comparison operator as a string, the compare mode and type, a trigger value given as text or as
 * a trigger variable, a case-sensitivity flag, and how long the condition applies together with a
 * TimeSpan. It is a plain holder with no validation and no events: each setter's inequality check
 * only skips assigning a value that is already equal. The defaults are "==" for the operator, true
 * for case sensitivity and AsConditionTrue for the duration mode. The remaining properties start
 * at null, zero or the enum's zero member.
 */
using System;
using TwinCAT.Analytics.StorageProvider.Info;
namespace TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline
{
    /// <summary>
    /// Object implementation for eventbased conditions
    /// </summary>
    public class TcIoTAlySPConditionEventbasedProperties : TcIoTAlySPRuleNodePropertiesBase
    {
        /// <summary>
        /// This selects the symbol which should be checked
        /// </summary>
        private TcIoTAlySPSymbolConfiguration _SelectedVariable;

        /// <summary>
        /// Defines what kind of comparison should be checked
        /// </summary>
        private TcIoTAlySPConditionEventbasedCompareType _CompareType;

        public TcIoTAlySPSymbolConfiguration SelectedVariable
        {
            get
            {
                return _SelectedVariable;
            }
            set
            {
                if (this._SelectedVariable != value)
                {
                    _SelectedVariable = value;
                }
            }
        }

        /// <summary>
        /// The operator is stored as text, for example "==", and the class does not check it
        /// against any list.
        /// </summary>
        private string _SelectedOperator = "==";

        public string SelectedOperator
        {
            get
            {
                return _SelectedOperator;
            }
            set
            {
                if (this._SelectedOperator != value)
                {
                    this._SelectedOperator = value;
                }
            }
        }

        /// <summary>
        /// This has no explicit default, so it starts at the enum member whose value is zero.
        /// </summary>
        public TcIoTAlySPConditionEventbasedInputMode CompareMode { get; set; }

        public TcIoTAlySPConditionEventbasedCompareType CompareType
        {
            get
            {
                return _CompareType;
            }
            set
            {
                if (this._CompareType != value)
                {
                    this._CompareType = value;
                }
            }
        }

        /// <summary>
        /// Some value field 0 or 1
        /// </summary>
        private string _TriggerValue;
        public string TriggerValue
        {
            get
            {
                return this._TriggerValue;
            }
            set
            {
                // String inequality compares by content, so setting an equal string leaves the
                // field unchanged.
                if (this._TriggerValue != value)
                {
                    this._TriggerValue = value;
                }
            }
        }

        /// <summary>
        /// Comparisons are case sensitive unless this is turned off.
        /// </summary>
        public bool IsCaseSensitive { get; set; } = true;
        /// <summary>
        /// Symbol to check for against the trigger value
        /// </summary>
        private TcIoTAlySPSymbolConfiguration _TriggerVariable;

        public TcIoTAlySPSymbolConfiguration TriggerVariable
        {
            get
            {
                return _TriggerVariable;
            }
            set
            {
                if (this._TriggerVariable != value)
                {
                    this._TriggerVariable = value;
                }
            }
        }
        private TcIoTAlySPConditionDuration _ConditionDuration = TcIoTAlySPConditionDuration.AsConditionTrue;

        public TcIoTAlySPConditionDuration ConditionDuration
        {
            get
            {
                return _ConditionDuration;
            }
            set
            {
                if (_ConditionDuration != value)
                {
                    _ConditionDuration = value;
                }
            }
        }

        /// <summary>
        /// The duration starts at TimeSpan.Zero until it is set.
        /// </summary>
        private TimeSpan _Duration;

        public TimeSpan Duration
        {
            get
            {
                return _Duration;
            }
            set
            {
                if (this._Duration != value)
                {
                    this._Duration = value;
                }
            }
        }
    }
}
