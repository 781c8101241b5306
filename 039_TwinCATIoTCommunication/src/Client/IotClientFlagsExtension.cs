namespace TwinCAT.IoT.Communication.Client
{
    public static class IoTClientFlagsExtension
    {
        /// <summary>
        /// True if any bit of CheckFlag is set; a combined CheckFlag such as Connect | LastWill
        /// matches when only one is present. Use HasAllFlags to require every bit. (Named apart from
        /// Enum.HasFlag, which a call flags.HasFlag(...) always binds to and which requires every bit.)
        /// </summary>
        public static bool HasAnyFlag(this IotClientFlags Flags, IotClientFlags CheckFlag) => (Flags & CheckFlag) != 0;
        public static bool HasAllFlags(this IotClientFlags Flags, IotClientFlags CheckFlags) => (Flags & CheckFlags) == CheckFlags;

        /// <summary>
        /// Returns Flags unchanged when Condition is false, so calls can be chained.
        /// </summary>
        public static IotClientFlags AddFlag(this IotClientFlags Flags, IotClientFlags ToAdd, bool Condition)
        {
            if (Condition)
                return Flags | ToAdd;
            return Flags;
        }

        public static IotClientFlags RemoveFlag(this IotClientFlags Flags, IotClientFlags ToRemove) => Flags & ~ToRemove;
        public static IotClientFlags Filter(this IotClientFlags Flags, IotClientFlags Filter) => Flags & Filter;
    }
}
