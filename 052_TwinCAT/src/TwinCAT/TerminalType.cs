namespace TwinCAT
{
    /// <summary>
    /// Terminal types
    /// </summary>
    public enum TerminalType
    {
        /// <summary>
        /// Values are the terminal numbers, except KL6904, which does not follow that pattern.
        /// </summary>
        KL1002 = 1002,
        KL1904 = 1904,
        KL2904 = 2904,
        KL6904 = 16784120
    }
}
