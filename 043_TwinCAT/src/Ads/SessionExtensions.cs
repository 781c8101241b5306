using System.ComponentModel.Composition;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Contains extensions methods for <see cref="AdsSession"/>.
    /// </summary>
    /// <remarks>
    /// The reason for making them extension methods instead of members is
    /// because we would like to have them available for any aggregated
    /// session (the root object) and not have them as virtual members in this
    /// session base.
    /// This makes it possible to avoid call multiple overloaded (virtual) methods
    /// in the root session when only one should be called.
    /// </remarks>
    public static class SessionExtensions
    {
        /// <summary>
        /// Returns the <see cref="IConnection"/> and ensure it's not null or throws an exception.
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        public static IConnection GetConnectionOrThrow(this TwinCAT.ISession session)
        {
            // Checks the session first, then its connection, since a session can report connected
            // while its connection is missing or closed.
            if (!session.IsConnected)
            {
                throw new TwinCAT.SessionNotConnectedException(session);
            }

            var conn = session.Connection;
            if (conn == null || !conn.IsConnected)
            {
                throw new TwinCAT.SessionNotConnectedException(session);
            }

            return conn;
        }

        /// <summary>
        /// Returns the <see cref="AdsConnection"/> and ensure it's not null or throws an exception.
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        public static AdsConnection GetConnectionOrThrow(this AdsSession session)
        {
            if (!session.IsConnected)
            {
                throw new TwinCAT.SessionNotConnectedException(session);
            }

            var conn = session.Connection;
            // The AdsSession overload also rejects a disposed connection, which the ISession
            // overload does not check.
            if (conn == null || !conn.IsConnected || conn.Disposed)
            {
                throw new TwinCAT.SessionNotConnectedException(session);
            }

            return conn;
        }

        /// <summary>
        /// Returns the <see cref="AdsConnection"/> and ensure it's not null or throws an exception.
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        public static AdsConnection EnsureConnection(this AdsSession session)
        {
            // Same rules as GetConnectionOrThrow; kept as a second name for callers.
            return session.GetConnectionOrThrow();
        }

        /// <summary>
        /// Returns the <see cref="IConnection"/> and ensure it's not null or throws an exception.
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        public static IConnection EnsureConnection(this TwinCAT.ISession session)
        {
            return session.GetConnectionOrThrow();
        }
    }
}
