namespace TwinCAT.Core
{
    /// <summary>
    /// Indicator that can be shown and hidden without blocking the caller.
    /// </summary>
    public interface INonModalIndicator
    {
        /// <summary>
        /// Shows the indicator.
        /// </summary>
        /// <param name="immediately">Show the indicator immediately.</param>
        void Show(bool immediately);

        /// <summary>
        /// Hides the indicator.
        /// </summary>
        /// <param name="immediatly">Hide the indicator immediately.</param>
        void Hide(bool immediatly);

        /// <summary>
        /// Gets a value indicating whether the indicator is in use.
        /// </summary>
        bool IsUsed { get; }
    }
}
