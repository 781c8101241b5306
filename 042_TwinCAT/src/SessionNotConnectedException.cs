namespace TwinCAT
{
    using System;

    /// <summary>
    /// The session (or its connection) is not connected.
    /// </summary>
    [Serializable]
    public class SessionNotConnectedException : SessionException
    {
        public SessionNotConnectedException(ISession? session) : base($"Session '{session?.AddressSpecifier}' is not connected!", session)
        {
        }
    }
}
