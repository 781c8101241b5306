using System;
using System.Globalization;

namespace TwinCAT.Globalization
{
    /// <summary>
    /// Describes the various languages supported.
    /// </summary>
    public static class LanguageConverter
    {
        #region Public Methods

        /// <summary>
        /// Converts the language representation to a culture info object.
        /// </summary>
        /// <param name="language">The language to convert.</param>
        /// <returns>A culture info object.</returns>
        public static CultureInfo ToCultureInfo(Language language)
        {
            // Unknown maps to British English, the same result as English.
            if ( language == Language.English || language == Language.Unknown)
            {
                return new CultureInfo("en-GB");
            }
            else if ( language == Language.German)
            {
                return new CultureInfo("de-DE"); 
            }
            // Any other enum value also falls back to British English.
            return new CultureInfo("en-GB");
        }

        /// <summary>
        /// Converts the culture info a language
        /// </summary>
        /// <param name="info">The CultureInfo object</param>
        /// <returns>A language object</returns>
        public static Language ToLanguage(CultureInfo info)
        {
            CultureInfo germanInfo = new CultureInfo("de-DE");
           
            // Any German culture counts as German, because a parent equal to "de" matches "de-AT",
            // "de-CH" and others. Every other culture, including "de" itself, becomes English.
            if ( info.Equals( germanInfo ) || ( info.Parent != null && info.Parent.Equals ( germanInfo.Parent )))
            {
                return Language.German;
            }
            return Language.English;
        }
        #endregion
    }
}
