namespace TwinCAT.Measurement.Engine
{
    /// <summary>  
    /// valid alternatives for WBC_Usage
    /// </summary>
    static class WBC_Usage
    {
        /// <summary>
        /// Parsing goes by exact text, so the case of these values matters.
        /// </summary>
        public const string HIDE = "Hide";
        public const string SHOW = "Show";
        public const string OPTIONAL = "Optional";

        /// <summary>
        /// Symbol is used for code generation only.
        /// </summary>
        public const string CODEGEN = "CodeGen";

        public const string PROPERTY = "Property"; //must be for parameter symbols and not available for outputs
    }
}
