namespace TwinCAT.Core
{
    /// <summary>
    /// Provides behavior of status propagation of 
    /// <see cref="ProgressIndicator"/>
    /// </summary>
    public enum ProgressStatusMode
    {
        /// <summary>
        /// Status text is not propageted.
        /// </summary>
        None = 0,
        /// <summary>
        /// All status texts are propagated to output window
        /// </summary>
        All = 1,
        /// <summary>
        /// Only status texts of non-subprogress providers are propagated.
        /// </summary>
        Root = 2,
        /// <summary>
        /// Only the status text of the next level is propagated.
        /// </summary>
        SubRoot = 3,
        /// <summary>
        /// Status texts are propagated as messages (a <see cref="Command"/> treats it like <see cref="All"/>).
        /// </summary>
        Message = 4,
        /// <summary>
        /// Status texts override the status of the parent (a <see cref="Command"/> treats it like <see cref="All"/>).
        /// </summary>
        Override = 5
    }
}
