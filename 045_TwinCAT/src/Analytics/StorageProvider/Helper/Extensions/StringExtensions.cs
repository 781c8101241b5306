using System.Globalization;
using System.Text;

namespace TwinCAT.Analytics.StorageProvider.Helper.Extensions
{
    /// <summary>
    /// String helpers for names that become parts of storage paths.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Removes the accents of letters and keeps the letters: "Café Förderband" becomes "Cafe Forderband".
        /// </summary>
        public static string RemoveDiacritics(this string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            var sb = new StringBuilder(text.Length);
            foreach (char c in text.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }
    }
}
