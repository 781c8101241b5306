/*
 * Defines the exceptions raised for targets, routes, client connections and broadcast searches,
 * each deriving from TcErrorException directly or through TargetException. Most of them format a
 * resource message with the current culture. Several keep the route, NetId, directory or file name
 * they concern as properties.
 */
using System;
using System.Globalization;
using TwinCAT.Ads;
using TwinCAT.Core;
using TwinCAT.SystemService.IO;
using TwinCAT.SystemService.Properties;

namespace TwinCAT
{
    /// <summary>An operation on a target failed.</summary>
    [Serializable]
    public class TargetException : TcErrorException
    {
        /// <summary>
        /// The message is passed on as given, and Target holds the route the failure concerns.
        /// </summary>
        public TargetException(string message, IRoute target)
            : base(message)
        {
            Target = target;
        }

        /// <summary>
        /// Same as above, with the causing exception kept as the inner exception.
        /// </summary>
        public TargetException(string message, IRoute target, Exception inner)
            : base(message, inner)
        {
            Target = target;
        }

        public IRoute Target { get; }
    }

    /// <summary>No route names the target.</summary>
    [Serializable]
    public sealed class TargetNotFoundException : TcErrorException
    {
        /// <summary>
        /// The NetId is the single format argument of the resource message and is also kept in
        /// NetId.
        /// </summary>
        public TargetNotFoundException(AmsNetId netId)
            : base(string.Format(CultureInfo.CurrentCulture, Resources.TargetNotFoundException_Message, netId))
        {
            NetId = netId;
        }

        public AmsNetId NetId { get; }
    }

    /// <summary>The local system has no route to the target.</summary>
    [Serializable]
    public sealed class TargetNotRegisteredException : TcErrorException
    {
        public TargetNotRegisteredException(AmsNetId netId)
            : base(string.Format(CultureInfo.CurrentCulture, Resources.TargetNotRegisteredException_Message, netId))
        {
            NetId = netId;
        }

        /// <summary>
        /// Takes the NetId of the route info and delegates to the NetId constructor.
        /// </summary>
        public TargetNotRegisteredException(IRouteInfo target)
            : this(target.NetId)
        {
        }

        public AmsNetId NetId { get; }
    }

    /// <summary>A file is missing on a target.</summary>
    [Serializable]
    public sealed class FileNotFoundTargetException : TargetException
    {
        /// <summary>
        /// The message gets the file name, directory and target as format arguments 0, 1 and 2, in
        /// that order.
        /// </summary>
        public FileNotFoundTargetException(IRoute target, StandardDirectory directory, string fileName)
            : base(string.Format(CultureInfo.CurrentCulture, Resources.FileNotFoundTargetException_Message, fileName, directory, target), target)
        {
            Directory = directory;
            FileName = fileName;
        }

        public StandardDirectory Directory { get; }

        public string FileName { get; }
    }

    /// <summary>The connection a client needs is not (or no longer) connected.</summary>
    [Serializable]
    public sealed class ClientNotConnectedException : TcErrorException
    {
        /// <summary>
        /// The connection appears in the message only through its string form and is not kept.
        /// </summary>
        public ClientNotConnectedException(IConnection connection)
            : base(string.Format(CultureInfo.CurrentCulture, "The client is not connected ({0})!", connection))
        {
        }
    }
}

namespace TwinCAT.SystemService
{
    /// <summary>A broadcast search was started while another one runs.</summary>
    [Serializable]
    public sealed class BroadcastSearchAlreadyRunningException : TcErrorException
    {
        /// <summary>
        /// Uses the resource message as it stands, with no format arguments.
        /// </summary>
        public BroadcastSearchAlreadyRunningException()
            : base(Resources.BroadcastSearchAlreadyRunningException_Message)
        {
        }
    }

    /// <summary>A network adapter cannot be used for a broadcast search.</summary>
    [Serializable]
    public sealed class BroadcastSearchInvalidAdapterException : TcErrorException
    {
        /// <summary>
        /// Takes a ready message, unlike the overload below, which formats the adapter name into a
        /// resource message and keeps the inner cause.
        /// </summary>
        public BroadcastSearchInvalidAdapterException(string message)
            : base(message)
        {
        }

        public BroadcastSearchInvalidAdapterException(string adapterName, Exception inner)
            : base(string.Format(CultureInfo.CurrentCulture, Resources.BroadcastSearchInvalidAdapterException_Message, adapterName), inner)
        {
        }
    }
}
