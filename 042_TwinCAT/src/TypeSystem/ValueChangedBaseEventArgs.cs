namespace TwinCAT.TypeSystem
{
    using System;
    using TwinCAT.Ads;

    /// <summary>
    /// Defines TwinCAT ADS symbol value change notification base information
    /// </summary>
    public class ValueChangedBaseEventArgs : EventArgs
    {
        /// <summary>
        /// The constructor is protected, so only derived argument types create these. Symbol and
        /// timestamp are fixed once constructed.
        /// </summary>
        private readonly ISymbol _symbol;
        private readonly DateTimeOffset _dateTime;

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="symbol">The <see cref="ISymbol"/> instance that is affected</param>
        /// <param name="timeStamp">The timestamp</param>
        protected ValueChangedBaseEventArgs(ISymbol symbol, DateTimeOffset timeStamp)
        {
            _symbol = symbol;
            // Kept exactly as passed in, offset included. It is not replaced by the time the event
            // is raised.
            _dateTime = timeStamp;
        }

        /// <summary>
        /// Gets the symbol, which has been changed.
        /// </summary>
        /// <value>The symbol.</value>
        public ISymbol Symbol => _symbol;

        /// <summary>
        /// Gets the value of DateTime.
        /// </summary>
        public DateTimeOffset DateTime => _dateTime;

    }
}
