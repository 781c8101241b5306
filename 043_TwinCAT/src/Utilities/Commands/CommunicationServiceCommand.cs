/*
 * Serves as the base for commands that use the communication service plug-in. It resolves the
 * singleton CommunicationService, whose EnsureSessions supplies the session registry used by
 * AdsCommand and its subclasses. EnsureConnection needs a session already registered for the
 * address. When ResetFailFast is set, it resets fail-fast handling on the connection before
 * returning it. The IGetService members forward every lookup to ServiceContainer, and
 * LookupService turns a failed TryGetService into null.
 */
namespace TwinCAT.Utilities.Commands
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using global::TwinCAT;
    using global::TwinCAT.Ads;
    using global::TwinCAT.Core;
    using global::TwinCAT.PlugInFramework;
    using global::TwinCAT.Services;

    public abstract class CommunicationServiceCommand : AsyncCommand, IGetService
    {
        /// <summary>
        /// False by default. It is read only by EnsureConnection.
        /// </summary>
        protected bool resetFailFast;

        public CommunicationServiceCommand(string name, CommandContext context)
            : base(name, context)
        {
        }
        protected CommunicationService GetCommunicationService()
        {
            // The plug-in is resolved on every call; no reference is kept in the command.
            return SingletonPlugIn<CommunicationService>.GetInstanceOrThrow();
        }
        protected AdsSessions GetSessions()
        {
            var service = GetCommunicationService();
            // EnsureSessions is called on each access instead of keeping the registry in a field.
            return service.EnsureSessions();
        }

        protected AdsConnection EnsureConnection(AmsAddress address)
        {
            AdsConnection adsConnection = null;
            var sessions = GetSessions();
            // No session is created here: an address without a registered session raises
            // TargetNotConnectedException.
            if (!sessions.TryGetSession(address, out AdsSession session))
            {
                throw new TargetNotConnectedException(address);
            }
            adsConnection = session.EnsureConnection();
            // The reset runs on every EnsureConnection call while the flag is set, not only on the
            // first.
            if (resetFailFast)
            {
                ResetCommunication(adsConnection);
            }
            return adsConnection;
        }

        public IPlugIn? LookupService(string name)
        {
            // Starts as null so an unsuccessful TryGetService returns null.
            IPlugIn? result = null;
            TryGetService(name, out result);
            return result;
        }
        public IPlugIn GetService(string name)
        {
            return ServiceContainer.GetService(name);
        }

        public IPlugIn GetService(Type type)
        {
            return ServiceContainer.GetService(type);
        }

        public IPlugIn GetService(Guid guid)
        {
            return ServiceContainer.GetService(guid);
        }

        public bool TryGetService(string serviceName,
            [NotNullWhen(true)] out IPlugIn? service)
        {
            return ServiceContainer.TryGetService(serviceName, out service);
        }

        public bool TryGetService(Guid guid,
            [NotNullWhen(true)] out IPlugIn? service)
        {
            return ServiceContainer.TryGetService(guid, out service);
        }

        public IList<IPlugIn> LookupServices(Type type)
        {
            return ServiceContainer.LookupServices(type);
        }

        public bool TryGetService(Type type,
            [NotNullWhen(true)] out IPlugIn? service)
        {
            return ServiceContainer.TryGetService(type, out service);
        }

        /// <summary>
        /// Changing it affects only later EnsureConnection calls.
        /// </summary>
        public bool ResetFailFast
        {
            get
            {
                return resetFailFast;
            }
            set
            {
                resetFailFast = value;
            }
        }

        /// <summary>
        /// Accepts any IConnection, which lets EnsureConnection pass its AdsConnection.
        /// </summary>
        protected void ResetCommunication(IConnection connection)
        {
            FailFastHandlerResetter.Reset(connection);
        }


    }
}
