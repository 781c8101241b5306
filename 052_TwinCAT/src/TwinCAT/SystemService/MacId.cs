/*
 * Wraps the six bytes of a MAC address and formats them as upper-case hex pairs joined by dashes.
 */
using System;
using System.Linq;

namespace TwinCAT.SystemService
{
    /// <summary>
    /// A MAC address (6 bytes).
    /// </summary>
    internal readonly struct MacId
    {
        private readonly byte[] _bytes;

        internal MacId(byte[] bytes)
        {
            _bytes = bytes ?? throw new ArgumentNullException(nameof(bytes));
        }

        internal static MacId Empty => new MacId(new byte[6]);

        /// <summary>
        /// A default MacId holds no array and prints as 00-00-00-00-00-00.
        /// </summary>
        public override string ToString() => string.Join("-", (_bytes ?? new byte[6]).Select(b => b.ToString("X2")));
    }
}
