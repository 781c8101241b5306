/*
 * Converts between the engine's and the client's ObjectState enums by plain casts, which hold only
 * while both enums share numeric values, and adds validity and read/write checks.
 */
using TwinCAT.Measurement.Server.Client;
using EClient = TwinCAT.Measurement.Server.Client;
namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Provides methods to convert between different object state representations
    /// </summary>
    internal static class ObjectStateConverter
    {
        internal static EClient.ObjectState ToClientState(this ObjectState state)
        {
            return (EClient.ObjectState)state;
        }

        internal static ObjectState ToEngineState(this EClient.ObjectState state)
        {
            return (ObjectState)state;
        }

        /// <summary>
        /// Compares by ushort value, so an engine and a client state match whenever their numbers
        /// match.
        /// </summary>
        internal static bool Equals(this ObjectState state, EClient.ObjectState cState)
        {
            return (ushort)state == (ushort)cState;
        }
        internal static bool Equals(this EClient.ObjectState state, ObjectState eState)
        {
            return (ushort)state == (ushort)eState;
        }
        internal static bool IsInvalid(this EClient.ObjectState state) => state == EClient.ObjectState.Invalid;
        internal static bool IsInvalid(this ObjectState state) => state == ObjectState.Invalid;
        /// <summary>
        /// Zero means invalid, so any nonzero value counts as valid even if it names no member.
        /// </summary>
        internal static bool IsValid(this EClient.ObjectState state) => (uint)state != 0;
        internal static bool IsValid(this ObjectState state) => state != 0;

        /// <summary>
        /// True for SafeOp and any state whose ushort value is at least SafeOp's.
        /// </summary>
        internal static bool CanReadWrite(this ObjectState state) => (ushort)state >= (ushort)ObjectState.SafeOp;
    }
}
