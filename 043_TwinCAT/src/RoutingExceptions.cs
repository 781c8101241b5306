/*
 * Defines two sealed, serializable exceptions derived from TcErrorException that report a target
 * that cannot be reached. Every constructor builds its message inside the base-constructor call by
 * formatting a localized resource template with CultureInfo.CurrentCulture. The text inserted for
 * the target is one of three things: the ToString of an AmsAddress, AmsNetId, RouteTarget or
 * IRoute; a plain host name; or a "Name (Address)" or "Name (NetId)" pair formatted with the
 * invariant culture. TargetNotOnlineException adds overloads that take a port, which use a second
 * template with the route name and port as two arguments. It also adds overloads that forward an
 * inner exception to the base constructor together with the same message.
 */
using System.Globalization;
using System.Security.Permissions;
using TwinCAT.Ads;
using TwinCAT.Core;

namespace TwinCAT
{
    #region Routing Exceptions

    /// <summary>
    /// Raised when the target machine 
    /// is not online - i.e. no TwinCAT system service is running.
    /// </summary>
    [System.Serializable]
    public sealed class TargetNotConnectedException : TcErrorException
    {
        /// <summary>
        /// Initializes the exception.
        /// </summary>
        public TargetNotConnectedException(AmsAddress address)
            : base(
            string.Format(CultureInfo.CurrentCulture, Utilities.Properties.Resources.TargetNotConnectedException_Message, address.ToString()))
        {

        }

        /// <summary>
        /// Initializes the exception.
        /// </summary>
        public TargetNotConnectedException(AmsNetId netId)
            : base(
            string.Format(CultureInfo.CurrentCulture, Utilities.Properties.Resources.TargetNotConnectedException_Message, netId.ToString()))
        {

        }


        /// <summary>
        /// Initializes the exception.
        /// </summary>
        public TargetNotConnectedException(RouteTarget routeTarget)
            : base(
            string.Format(CultureInfo.CurrentCulture, Utilities.Properties.Resources.TargetNotConnectedException_Message, 
            routeTarget.ToString()))
        {

        }

        /// <summary>
        /// Initializes the exception.
        /// </summary>
        public TargetNotConnectedException(IRouteAddressed routeTarget)
            : base(
            string.Format(CultureInfo.CurrentCulture, Utilities.Properties.Resources.TargetNotConnectedException_Message, 
            string.Format(CultureInfo.InvariantCulture, "{0} ({1})", routeTarget.Name, routeTarget.Address)))
        {

        }

        /// <summary>
        /// Initializes the exception.
        /// </summary>
        public TargetNotConnectedException(IRoute routeTarget)
            : base(
            string.Format(CultureInfo.CurrentCulture, Utilities.Properties.Resources.TargetNotConnectedException_Message,
            string.Format(CultureInfo.InvariantCulture, "{0} ({1})", routeTarget.Name, routeTarget.NetId)))
        {

        }


        /// <summary>
        /// Inserts the host name as given, with no lookup or validation, as the single template
        /// argument. A null host name formats as an empty string, as string.Format does for null
        /// arguments.
        /// </summary>
        public TargetNotConnectedException(string hostName)
            : base(
             string.Format(CultureInfo.CurrentCulture, Utilities.Properties.Resources.TargetNotConnectedException_Message, hostName))
        {

        }


    }


    /// <summary>
    /// Raised when the target machine 
    /// is not online - i.e. no TwinCAT system service is running.
    /// </summary>
    [System.Serializable]
    public sealed class TargetNotOnlineException : TcErrorException
    {
        /// <summary>
        /// Initializes the exception.
        /// </summary>
        public TargetNotOnlineException(AmsAddress address)
            : base(
            string.Format(CultureInfo.CurrentCulture, Utilities.Properties.Resources.TargetNotOnlineException_Message, address.ToString()))
        {

        }

        /// <summary>
        /// Initializes the exception.
        /// </summary>
        public TargetNotOnlineException(AmsNetId netId)
            : base(
            string.Format(CultureInfo.CurrentCulture, Utilities.Properties.Resources.TargetNotOnlineException_Message, netId.ToString()))
        {

        }


        /// <summary>
        /// Initializes the exception.
        /// </summary>
        public TargetNotOnlineException(IRoute routeTarget)
            : base(
            string.Format(CultureInfo.CurrentCulture, Utilities.Properties.Resources.TargetNotOnlineException_Message, routeTarget.ToString()))
        {

        }

        /// <summary>
        /// Initializes the exception.
        /// </summary>
        public TargetNotOnlineException(IRoute routeTarget, int port)
            : base(
            string.Format(CultureInfo.CurrentCulture, Utilities.Properties.Resources.TargetNotOnlineException_Message2,
            routeTarget.Name, port))
        {

        }

        /// <summary>
        /// Initializes the exception.
        /// </summary>
        public TargetNotOnlineException(IRoute routeTarget, int port, System.Exception inner)
            : base(
            string.Format(CultureInfo.CurrentCulture, Utilities.Properties.Resources.TargetNotOnlineException_Message2,
            routeTarget.Name, port), inner)
        {

        }



        /// <summary>
        /// Host-name counterpart for the not-online case. It shares
        /// TargetNotOnlineException_Message with the address, net ID and route overloads, so only
        /// the inserted text tells these cases apart.
        /// </summary>
        public TargetNotOnlineException(string hostName)
            : base(
             string.Format(CultureInfo.CurrentCulture, Utilities.Properties.Resources.TargetNotOnlineException_Message, hostName))
        {

        }

        /// <summary>
        /// Builds the same message as the AmsAddress-only overload and passes inner as the second
        /// base-constructor argument, so the message text does not depend on the inner exception.
        /// </summary>
        public TargetNotOnlineException(AmsAddress address, System.Exception inner)
            : base(
                string.Format(CultureInfo.CurrentCulture, Utilities.Properties.Resources.TargetNotOnlineException_Message, address.ToString()),
                inner)
        {

        }


        /// <summary>
        /// Net ID variant with an inner exception; the text comes from AmsNetId.ToString, exactly
        /// as in the overload without inner.
        /// </summary>
        public TargetNotOnlineException(AmsNetId netId, System.Exception inner)
            : base(string.Format(CultureInfo.CurrentCulture, Utilities.Properties.Resources.TargetNotOnlineException_Message, netId.ToString()),
            inner)
        {

        }

        /// <summary>
        /// Formats the whole route with ToString and the single-argument template. The port
        /// overloads instead insert only routeTarget.Name and the port into
        /// TargetNotOnlineException_Message2, so choose those when the failing port should appear
        /// in the message.
        /// </summary>
        public TargetNotOnlineException(IRoute routeTarget, System.Exception inner)
            : base(
                string.Format(CultureInfo.CurrentCulture, Utilities.Properties.Resources.TargetNotOnlineException_Message, routeTarget.ToString()),
                inner)
        {

        }

        /// <summary>
        /// Host-name variant with an inner exception; the message matches the one from the
        /// host-name-only overload.
        /// </summary>
        public TargetNotOnlineException(string hostName, System.Exception inner)
            : base(
                 string.Format(CultureInfo.CurrentCulture, Utilities.Properties.Resources.TargetNotOnlineException_Message, hostName), inner)
        {

        }

    }
    #endregion
}
