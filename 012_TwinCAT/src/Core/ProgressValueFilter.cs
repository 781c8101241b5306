/*
 * Wraps a progress provider so that only its status and its read-only values pass through, while
 * progress writes are swallowed. Every sub progress request returns this same filter, so nested
 * steps at any depth keep writing into one wrapper and never move the wrapped progress. Init and
 * Reset still reach the wrapped provider. Show, Hide and IsUsed go to it only when it also
 * implements INonModalIndicator.
 */
namespace TwinCAT.Core
{
    /// <summary>
    /// Context object that is used to skip certain levels of a stack 
    /// of subprogresses. This happens in the case that a subprogress is 
    /// created with 0% of the total progress.
    /// </summary>
    public class ProgressValueFilter : IProgressIndicator
    {
        IProgressProvider _progress;
        /// <summary>
        /// Null when the wrapped provider is not an INonModalIndicator; Show, Hide and IsUsed check
        /// for that.
        /// </summary>
        INonModalIndicator _indicator;

        public ProgressValueFilter(IProgressProvider progress)
        {
            _progress = progress;
            INonModalIndicator indicator = progress as INonModalIndicator;
            if (indicator != null)
                _indicator = indicator;
        }

        #region INonModalIndicator Members

        public void Show(bool immediately)
        {
            if (_indicator != null)
                _indicator.Show(immediately);
        }

        public void Hide(bool immediatly)
        {
            if (_indicator != null) 
                _indicator.Hide(immediatly);
        }

        public bool IsUsed
        {
            get { return _indicator != null && _indicator.IsUsed; }
        }

        #endregion

        #region IProgressProvider Members

        /// <summary>
        /// Returning this instead of a child keeps nested callers inside the filter, so their
        /// progress stays suppressed.
        /// </summary>
        public IProgressProvider GetSubProgress(double percentage)
        {
            return this;
        }

        public IProgressProvider GetSubProgress(double startPercentage, double endPercentage)
        {
            return this;
        }

        /// <summary>
        /// Zero signals that no share of progress is left to hand out.
        /// </summary>
        public double AvailableSubProgressPercentage
        {
            get { return 0; }
        }

        public IProgressProvider GetAvailableSubProgress()
        {
            return this;
        }

        public void Init(double startValue, double stopValue)
        {
            _progress.Init(startValue, stopValue);
        }

        public void Reset()
        {
            _progress.Reset();
        }

        public string Status
        {
            get
            {
                return _progress.Status;
            }
            set
            {
                _progress.Status = value;
            }
        }

        public double ScaledProgress
        {
            get
            {
                return _progress.ScaledProgress;
            }
            // Empty setter: scaled values from callers are dropped, while the getter still reports
            // the wrapped provider's value.
            set
            {
            }
        }

        public double ProgressPercentage
        {
            get
            {
                return _progress.ProgressPercentage;
            }
            set
            {
            }
        }

        public double StartValue
        {
            get { return _progress.StartValue; }
        }

        public double EndValue
        {
            get { return _progress.EndValue; }
        }

        public double StartPercentage
        {
            get { return _progress.StartPercentage; }
        }

        public double EndPercentage
        {
            get { return _progress.EndPercentage; }
        }

        /// <summary>
        /// Goes through the empty ProgressPercentage setter, so the wrapped progress is not moved
        /// to 100%.
        /// </summary>
        public void ProgressFinalize()
        {
            this.ProgressPercentage = 100;
        }

        /// <summary>
        /// Only the status reaches the wrapped provider; the setter discards the percentage.
        /// </summary>
        public void SetProgress(double percentage, string status)
        {
            this.ProgressPercentage = percentage;
            this.Status = status;
        }

        public void SetProgressScaled(double scaled, string status)
        {
            this.ScaledProgress = scaled;
            this.Status = status;
        }

        #endregion
    }
}
