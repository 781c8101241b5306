namespace TwinCAT.Analytics.StorageProvider.Storage
{
    /// <summary>
    /// The characters Wildcards replaces in storage and record names, as strings.
    /// </summary>
    public static class CHAR
    {
        public const string EMPTY = "";
        public const string SPACE = " ";
        public const string UNDERLINE = "_";
        public const string DOT = ".";
        public const string KOMMA = ",";
        public const string QUOTE = "'";
        public const string DOUBLE_QUOTE = "\"";
        public const string QUESTION_MARK = "?";
        public const string EXCLAMATION_MARK = "!";
        public const string CURLY_LEFT = "{";
    }
}
