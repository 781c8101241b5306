namespace TwinCAT.TypeSystem
{
    using System;

    /// <summary>
    /// Class to detect extended enum entries
    /// </summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public static class EnumTypeEntryExtension
    {
        /// <summary>
        /// Determines whether the type is an extended entry
        /// </summary>
        /// <param name="type">The enum </param>
        /// <returns>true or false</returns>
        public static bool IsExtendedEntry(this IEnumType type)
        {
            // An entry counts as extended if it has a non-empty comment or at least one attribute.
            // A null attribute collection counts as none.
            if (string.IsNullOrEmpty(type.Comment))
                if (type.Attributes == null || type.Attributes.Count == 0)
                    return false;
            return true;
        }

        /// <summary>
        /// Determines whether [is extended entry] [the specified type].
        /// </summary>
        /// <typeparam name="T">The underlying type</typeparam>
        /// <param name="type">The enume type.</param>
        /// <returns>true or false</returns>
        public static bool IsExtendedEntry<T>(this IEnumType<T> type)
                                    where T : IConvertible
        {
            // Same rule as the non-generic overload.
            if (string.IsNullOrEmpty(type.Comment))
                if (type.Attributes == null || type.Attributes.Count == 0)
                    return false;

            return true;
        }
    }
}
