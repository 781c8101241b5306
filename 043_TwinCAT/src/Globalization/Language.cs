namespace TwinCAT.Globalization
{
    /// <summary>
    /// Language enum. Defines the two supported hard-coded languages.
    /// </summary>
    public enum Language
    {
        /// <summary>
        /// Not known; converted like English
        /// </summary>
        Unknown = -1,
        /// <summary>
        /// English
        /// </summary>
        English = 0,
        /// <summary>
        /// German
        /// </summary>
        German = 1,
    }
}
