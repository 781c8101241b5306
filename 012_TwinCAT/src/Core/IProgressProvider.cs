namespace TwinCAT.Core
{
    /// <summary>
    /// Generic interface to a progress indicator
    /// </summary>
    public interface IProgressProvider
    {
        #region Progress Range
        /// <summary>
        /// Gets a sub progress with a percentage of the completed
        /// progress execution, i.e. the scaled progress.
        /// </summary>
        /// <param name="percentage">Percentage of the sub progress</param>
        /// <returns></returns>
        IProgressProvider GetSubProgress(double percentage);

        /// <summary>
        /// Gets the sub progress with the available percentage
        /// </summary>
        /// <returns></returns>
        IProgressProvider GetAvailableSubProgress();

        /// <summary>
        /// Returns sub progress provider that uses the 
        /// given range between the <see cref="startPercentage"/> and 
        /// the <see cref="endPercentage"/> of the ful progress.
        /// </summary>
        /// <param name="startPercentage">The start percentage.</param>
        /// <param name="endPercentage">The end percentage.</param>
        /// <returns></returns>
        IProgressProvider GetSubProgress(double startPercentage, double endPercentage);

        /// <summary>
        /// Gets the sub progress percentage that is still available. 
        /// </summary>
        /// <value>The available sub progress percentage.</value>
        double AvailableSubProgressPercentage { get; }

        /// <summary>
        /// Initializes the progress with a start value and a stop value,
        /// both of which are real values.
        /// </summary>
        /// <param name="startValue">The start value.</param>
        /// <param name="stopValue">The stop value.</param>
        void Init(double startValue, double stopValue);

        /// <summary>
        /// Resets the progress to its initial state
        /// </summary>
        void Reset();

        #endregion // Progress Range

        /// <summary>
        /// Gets / sets progress status
        /// </summary>
        /// <value>The progress status.</value>
        string Status { get; set; }

        /// <summary>
        /// Gets / sets progress as a real-valued scaled range between <see cref="StartValue"/>
        /// and <see cref="EndValue"/>.
        /// </summary>
        /// <value>The scaled progress.</value>
        double ScaledProgress { get; set; }

        /// <summary>
        /// Gets / sets progree in percentages with 1% precision
        /// </summary>
        /// <value>The progress percentage.</value>
        double ProgressPercentage { get; set; }

        /// <summary>
        /// Gets the start value.
        /// </summary>
        /// <value>The start value.</value>
        double StartValue { get; }

        /// <summary>
        /// Gets the end value.
        /// </summary>
        /// <value>The end value.</value>
        double EndValue { get; }

        /// <summary>
        /// Gets the start percentage.
        /// </summary>
        /// <value>The start percentage.</value>
        double StartPercentage { get; }

        /// <summary>
        /// Gets the ending percentage.
        /// </summary>
        /// <value>The ending percentage.</value>
        double EndPercentage { get; }

        /// <summary>
        /// Finalize this progress to 100%
        /// </summary>
        void ProgressFinalize();

        /// <summary>
        /// Sets percentage progress and status.
        /// </summary>
        /// <param name="percentage">Percentage progress.</param>
        /// <param name="status">The status text.</param>
        void SetProgress(double percentage, string status);

        /// <summary>
        /// Sets scaled progress and status.
        /// </summary>
        /// <param name="scaled">scaled progress.</param>
        /// <param name="status">The status text.</param>
        void SetProgressScaled(double scaled, string status);
    }
}
