/*
 * Builds a command that starts a process with the web address of a target's device page. The
 * address is made by putting the target's first network interface, its host name or its route
 * address into a fixed template.
 */
using System.Linq;
using TwinCAT.Core;
using TwinCAT.Network;
using System.Globalization;

namespace TwinCAT.Utilities
{
    public class StartWebAccessCommand : StartProcessCommand
    {
        #region Constants

        const string addressCE5 = @"http://{0}:5120/Upnpdevice/index.htm";
        const string addressCE6 = @"http://{0}:5120/Upnpwebsite/index.htm";

        #endregion // Constants
        /// <summary>
        /// Initializes an instance of the <see cref="StartWebAccessCommand" /> class.
        /// </summary>
        /// <param name="target">The target.</param>
        /// <param name="hostName">Whether the host name is used instead of the IP address.</param>
        /// <param name="context">The command context.</param>
        public StartWebAccessCommand(ConfiguredRoute target, bool hostName, CommandContext context)
            : base("Web  Access", context)
        {

            // The flag is inverted: hostName true means byIP false, so the host name is used, with
            // the route address as fallback when the host name is empty.
            this.args = GetWebAddress(target, !hostName);
        }


        public static string GetWebAddress(ConfiguredRoute target, bool byIP)
        {
            string format = addressCE6;
            string web;
            if (byIP)
            {
                // This uses the first network interface's string form; First throws
                // InvalidOperationException when the target has no interfaces.
                web = target.NetworkInterfaces.First().ToString();
            }
            else
            {
                if(!string.IsNullOrEmpty( target.HostName))
                {
                    web = target.HostName;
                }
                else
                {
                    web = target.Address;
                }
            }

            return string.Format(CultureInfo.InvariantCulture, format, web);
        }
        /// <summary>
        /// This overload always uses the route address and ignores the host name and network
        /// interfaces.
        /// </summary>
        public static string GetWebAddress(ConfiguredRoute target)
        {
            string format = addressCE6;
            string web = target.Address;
            return string.Format(CultureInfo.InvariantCulture, format, web);
        }
    }
}
