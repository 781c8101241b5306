namespace TwinCAT.Analytics.StorageProvider.Storage
{
    /// <summary>
    /// Chooses whether Browse returns one flat list or steps through levels.
    /// </summary>
    public enum BrowseMode
    {
        /// <summary> No hierarchy </summary>
        Flat,

        /// <summary> Browse to the Next Level using a mask/ filter </summary>
        Structured,
    }
}
