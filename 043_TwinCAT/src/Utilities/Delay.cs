using System;
using System.Threading;
using TwinCAT.Core;

namespace TwinCAT.Utilities
{
    /// <summary>
    /// Blocks the calling thread for the given span and reports progress after each sleep step.
    /// </summary>
    public class Delay
    {
        TimeSpan _delaySpan;
        /// <summary>
        /// Only the (int, int) constructor replaces this default of 200 ms.
        /// </summary>
        TimeSpan _actualizationRate = new TimeSpan(0, 0, 0, 0, 200);

        /// <summary>
        /// Initializes a new instance of the <see cref="Delay"/> class.
        /// </summary>
        /// <param name="delay">The delay.</param>
        /// <param name="actualization">The actualization.</param>
        public Delay(int delay, int actualization)
        {
            this._delaySpan = TimeSpan.FromMilliseconds(delay);
            this._actualizationRate = TimeSpan.FromMilliseconds(actualization);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Delay" /> class.
        /// </summary>
        /// <param name="delay">The delay.</param>
        public Delay(TimeSpan delay)
        {
            this._delaySpan = delay;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Delay" /> class.
        /// </summary>
        /// <param name="delay">The delay.</param>
        public Delay(int delay)
        {
            this._delaySpan = TimeSpan.FromMilliseconds(delay);
        }

        /// <summary>
        /// Gets the delay span.
        /// </summary>
        /// <value>The delay span.</value>
        public TimeSpan DelaySpan
        {
            get
            {
                return _delaySpan;
            }
        }

        /// <summary>
        /// Gets the actualization.
        /// </summary>
        /// <value>The actualization.</value>
        public TimeSpan Actualization
        {
            get
            {
                return _actualizationRate;
            }
        }


        /// <summary>
        /// Executes the specified progress.
        /// </summary>
        /// <param name="progress">The progress.</param>
        public void Execute(IProgressProvider progress)
        {
            DateTime start = DateTime.Now;
            TimeSpan rest = TimeSpan.MinValue;
            do
            {
                // The first sleep always happens, so even a zero delay waits one step. The total
                // wait can overshoot by up to one step.
                Thread.Sleep((int)_actualizationRate.TotalMilliseconds);
                rest = DateTime.Now - start;
                // A zero delay divides by zero ticks, giving Infinity or NaN. Values can also
                // exceed 100 on the final step before it is set to exactly 100.
                double percentages = (rest.Ticks * 100.0) / _delaySpan.Ticks;
                if (progress != null)
                {
                    progress.ProgressPercentage = percentages;
                }
            }
            while (_delaySpan >= rest);

            if (progress != null)
            {
                progress.ProgressPercentage = 100;
            }

        }

    }
}
