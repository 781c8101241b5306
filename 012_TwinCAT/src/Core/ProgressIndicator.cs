namespace TwinCAT.Core
{
    using System;

    /// <summary>
    /// Implements a simple progress indicator that can be used
    /// to show progress in the UI.
    /// This class supports all functions of <see cref="IProgressProvider"/> plus
    /// alternatively the interpolation between <see cref="StartValue"/> and
    /// <see cref="EndValue"/>. 
    /// </summary>
    public class ProgressIndicator : IProgressEventProvider
    {
        /// <summary>
        /// The parent, if any; when set, progress and status go to it instead of being raised as
        /// events.
        /// </summary>
        IProgressEventProvider provider;
        string _status = string.Empty;
        /// <summary>
        /// Holds the current position in the start-to-stop value scale, not a percentage.
        /// </summary>
        protected double actualScaledProgress = 0;
        /// <summary>
        /// The share of 0 to 100 percent already given out to sub-progresses by
        /// GetSubProgress(double).
        /// </summary>
        private double _lowerProgressBound;
        private double percentageStart = 0;
        private double percentageStop = 100;
        private double _startValue;
        private double _stopValue = 100;
        /// <summary>
        /// Linear map, percentage = m*value + b, from values onto 0 to 100.
        /// </summary>
        double m = 0;
        double b = 0;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProgressIndicator"/> class with a 
        /// scale from 0 to 100.
        /// </summary>
        public ProgressIndicator()
        {
            Init(0, 100);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProgressIndicator"/> class with a
        /// specific start and end value.
        /// </summary>
        /// <param name="startValue">The start value.</param>
        /// <param name="endValue">The end value.</param>
        public ProgressIndicator(double startValue, double endValue)
        {
            Init(startValue, endValue);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProgressIndicator"/>
        /// </summary>
        /// <param name="provider">provider from which the progress incation is delivered</param>
        /// <param name="startValue">start value of parent</param>
        /// <param name="stopValue">stop value of parent</param>
        protected ProgressIndicator(IProgressEventProvider provider, double startValue, double stopValue)
        {
            this.provider = provider;
            Init(startValue, stopValue);
        }

        /// <summary>
        /// The inverse of the map. With start = stop the slope is 0 and the start value is
        /// returned.
        /// </summary>
        double getValue(double percentage)
        {
            if (m != 0.0)
                return (percentage - b) / m;
            return this._startValue;
        }

        double getPercentage(double value)
        {
            if (m != 0.0)
                return m * value + b;
            return this.percentageStart;
        }

        /// <summary>
        /// Initializes this instance with default percentages (start = 0, end = 100) and starting and ending value. 
        /// </summary>
        /// <param name="startValue">The start value.</param>
        /// <param name="stopValue">The end value.</param>
        public virtual void Init(double startValue, double stopValue)
        {
            this.percentageStart = 0;
            this.percentageStop = 100;
            this._startValue = startValue;
            this._stopValue = stopValue;
            // E.g. Init(20, 70) gives m = 100/50 = 2 and b = -40, so value 45 maps to 50%.
            if (startValue != stopValue)
                this.m = (this.percentageStop - this.percentageStart) / (stopValue - startValue);
            else
                this.m = 0;
            // b places startValue at percentageStart, which is 0 here.
            this.b = this.percentageStart - startValue * this.m;
            // Resets the position and the handed-out share, so earlier sub-progresses no longer
            // count.
            this.actualScaledProgress = startValue;
            this._lowerProgressBound = 0;
            // Raises an event even when a parent exists, unlike the ScaledProgress setter.
            OnScaledProgressChanged(startValue);
        }

        /// <summary>
        /// Keeps the current start and stop values and clears the progress.
        /// </summary>
        public void Reset()
        {
            this.Init(this._startValue, this._stopValue);
        }

        /// <summary>
        /// Gets / sets progree in percentages with 1% precision
        /// </summary>
        /// <value>The progress percentage.</value>
        public double ProgressPercentage
        {
            get
            {
                return this.getPercentage(this.actualScaledProgress);
            }
            set
            {
                // Percent is turned back into a value before storing, e.g. 50% on Init(20, 70)
                // gives 45.
                this.ScaledProgress = this.getValue(value);
            }
        }

        /// <summary>
        /// Scaled progress value, which lies between the starting and
        /// ending value.
        /// </summary>
        /// <value>The scaled progress value.</value>
        public double ScaledProgress
        {
            get
            {
                return this.actualScaledProgress;
            }
            set
            {
                // Setting the same value again raises nothing.
                if (value != this.actualScaledProgress)
                {
                    this.actualScaledProgress = value;
                    if (this.provider != null)
                    {
                        // A sub-progress writes its value straight into the parent's scale,
                        // because its range is a slice of the parent's values.
                        this.provider.ScaledProgress = value;
                    }
                    else
                    {
                        OnScaledProgressChanged(value);
                    }
                }
            }
        }

        /// <summary>
        /// The event carries the value as a percentage, not the scaled value.
        /// </summary>
        protected virtual void OnScaledProgressChanged(double newValue)
        {
            if (ProgressChanged != null)
                ProgressChanged(this, new ProgressChangedEventArgs(this.getPercentage(newValue)));
        }

        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        protected virtual void OnStatusChanged(string newStatus)
        {
            if (this.StatusChanged != null)
            {
                this.StatusChanged(this, new StatusChangedEventArgs(newStatus));
            }
        }

        public event EventHandler<StatusChangedEventArgs> StatusChanged;

        /// <summary>
        /// Gets progress status
        /// </summary>
        /// <value>The progress status.</value>
        public virtual string Status
        {
            get
            {
                if (this.provider != null)
                {
                    return this.provider.Status;
                }
                else
                {
                    return this._status;
                }
            }
            set
            {
                // Stored locally as well, though the getter reads the parent when there is one.
                this._status = value;
                if (this.provider != null)
                {
                    this.provider.Status = value;
                }
                else
                {
                    OnStatusChanged(value);
                }
            }
        }

        /// <summary>
        /// Gets the start percentage.
        /// </summary>
        /// <value>The start percentage.</value>
        public double StartPercentage
        {
            get { return this.percentageStart; }
        }

        /// <summary>
        /// Gets the ending percentage.
        /// </summary>
        /// <value>The ending percentage.</value>
        public double EndPercentage
        {
            get { return this.percentageStop; }
        }

        /// <summary>
        /// Gets the start value.
        /// </summary>
        /// <value>The start value.</value>
        public double StartValue
        {
            get { return this._startValue; }
        }

        /// <summary>
        /// Gets the end value.
        /// </summary>
        /// <value>The end value.</value>
        public double EndValue
        {
            get { return this._stopValue; }
        }

        public virtual void Show(bool immediately)
        { }

        public virtual void Hide(bool immediatly)
        { }

        public virtual bool IsUsed
        {
            get { return false; }
        }

        #region IProgressProvider Members

        /// <summary>
        /// Gets the sub progress with the remaining percentage
        /// </summary>
        /// <value>The sub progress percentage.</value>
        public double AvailableSubProgressPercentage
        {
            get
            {
                // E.g. after sub-progresses of 30% and 50% are given out, 20 is left.
                return 100 - this._lowerProgressBound;
            }
        }

        /// <summary>
        /// Gets the available sub progress.
        /// </summary>
        /// <returns></returns>
        public IProgressProvider GetAvailableSubProgress()
        {
            return GetSubProgress(this.AvailableSubProgressPercentage);
        }

        /// <summary>
        /// Gets a new progress representing a specific percentage of the new total progress space.
        /// For example: a new progress object equal to 50% would cover and support the 
        /// new total progress from 0 to 50. 
        /// </summary>
        /// <param name="percentage">Percentage of the total progress created</param>
        public IProgressProvider GetSubProgress(double percentage)
        {
            // Negative values throw, so the later clamp of negatives never takes effect.
            if (percentage < 0)
                throw new ArgumentException("Percentage cannot be negative", "percentage");
            if (percentage < 0)
                percentage = 0;
            // Values over 100 are capped at 100.
            if (percentage > 100)
                percentage = 100;
            double newLowerBound = this._lowerProgressBound + percentage;
            // An over-claim gets a NullProgress, so its updates are dropped instead of going past
            // the end.
            if (newLowerBound > 100)
                return new NullProgress();
            // The new slice covers the values from the current bound to the new bound, e.g. 0 to
            // 30% of 0..100 gives 0..30.
            ProgressIndicator subprogress = new ProgressIndicator(this, this.getValue(this._lowerProgressBound), this.getValue(newLowerBound));
            // Advanced only after a successful hand-out, so slices follow each other in order.
            this._lowerProgressBound = newLowerBound;
            return subprogress;
        }

        /// <summary>
        /// Gets a sub progress given by the start <see cref="percentage"/> and end <see cref="percentage"/>.
        /// </summary>
        /// <param name="startPercentage">The start percentage</param>
        /// <param name="endPercentage">The end percentage.</param>
        /// <returns></returns>
        public IProgressProvider GetSubProgress(double startPercentage, double endPercentage)
        {
            // Does not move the handed-out bound, so these ranges may overlap the ones given by
            // GetSubProgress(double).
            return new ProgressIndicator(this, this.getValue(startPercentage), this.getValue(endPercentage));
        }

        /// <summary>
        /// Sets progress as finalized
        /// </summary>
        public void ProgressFinalize()
        {
            // Moves to stopValue; a sub-progress does the same to its parent's slice end.
            this.ProgressPercentage = 100;
        }

        /// <summary>
        /// Sets progress percentage value and status value.
        /// </summary>
        /// <param name="percentage">progress in percentages</param>
        /// <param name="status">status text</param>
        public void SetProgress(double percentage, string status)
        {
            this.ProgressPercentage = percentage;
            this.Status = status;

        }

        /// <summary>
        /// Sets progress scaled value and status value.
        /// </summary>
        /// <param name="scaled">scaled progress</param>
        /// <param name="status">status text</param>
        public void SetProgressScaled(double scaled, string status)
        {
            this.ScaledProgress = scaled;
            this.Status = status;
        }

        #endregion
    }
}
