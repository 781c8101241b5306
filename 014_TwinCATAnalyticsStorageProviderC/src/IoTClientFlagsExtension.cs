using System;

namespace TwinCAT.Analytics.StorageProvider.Communication
{
    /// <summary>
    /// Holds methods to deal with flags
    /// </summary>
    public static class IoTClientFlagsExtension
    {
        /// <summary>
        /// Returns true if the flag is set
        /// </summary>
        /// <param name="Flags">Given message flags</param>
        /// <param name="CheckFlag">Flag to check</param>
        /// <returns></returns>
        public static bool HasAnyFlag(this IotClientFlags Flags, IotClientFlags CheckFlag)
        {
            // True if any bit of CheckFlag is set, so a combined mask matches on any one of its
            // bits. An empty mask (zero) always returns false. Named apart from Enum.HasFlag,
            // which a call Flags.HasFlag(...) always binds to and which requires every bit.
            return (Flags & CheckFlag) != 0;
        }

        /// <summary>
        /// Returns true if all flags are set
        /// </summary>
        /// <param name="Flags">Given message flags</param>
        /// <param name="CheckFlags">Set of flags to check</param>
        /// <returns></returns>
        public static bool HasAllFlags(this IotClientFlags Flags, IotClientFlags CheckFlags)
        {
            // True only if every bit in CheckFlags is set; a zero mask always returns true.
            return (Flags & CheckFlags) == CheckFlags;
        }

        /// <summary>
        /// Add a flag, if the condition parameter is true
        /// </summary>
        /// <param name="Flags">Given message flags</param>
        /// <param name="ToAdd">Flag to add</param>
        /// <param name="Condition">Condition valid / invalid</param>
        /// <returns></returns>
        public static IotClientFlags AddFlag(this IotClientFlags Flags, IotClientFlags ToAdd, bool Condition)
        {
            // Lets callers build a flag set in a chain of conditional adds without if blocks.
            if (Condition)
            {
                return Flags | ToAdd;
            }
            return Flags;
        }

        /// <summary>
        /// Remove a flag
        /// </summary>
        /// <param name="Flags">Given message flags</param>
        /// <param name="ToRemove">Flag to Remove</param>
        /// <returns></returns>
        public static IotClientFlags RemoveFlag(this IotClientFlags Flags, IotClientFlags ToRemove)
        {
            // Clears the bits through uint so the complement is taken on the raw bits. For
            // example, flags 0b0110 with ToRemove 0b0010 give 0b0100. Bits not set are left as
            // they are.
            return (IotClientFlags)((uint)Flags & ~(uint)ToRemove);
        }

        /// <summary>
        /// Filters flags
        /// </summary>
        /// <param name="Flags">Given message flags</param>
        /// <param name="Filter">Filter to use</param>
        /// <returns></returns>
        public static IotClientFlags Filter(this IotClientFlags Flags, IotClientFlags Filter)
        {
            // Keeps only the bits present in both sets, for example 0b0110 filtered by 0b0011
            // gives 0b0010.
            return Flags & Filter;
        }
    }
}
