namespace TwinCAT.SystemService.Commands
{
    using TwinCAT.Ads;
    using TwinCAT.Core;
    using TwinCAT.Utilities.Commands;
    using System.Collections.Generic;

    /// <summary>
    /// Class AdsWriteControlCommandCollection.
    /// </summary>
    public partial class AdsWriteControlCommandCollection : CommandCollection
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AdsWriteControlCommandCollection" /> class.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="port">The port.</param>
        /// <param name="command">The command.</param>
        /// <param name="netIds">The net ids.</param>
        public AdsWriteControlCommandCollection(IList<AmsNetId> netIds, int port, AdsStateCommand command, CommandContext context)
            : this(netIds, port, command, false, false, -1, -1, true, -1, context)
        {
        }
    }
}
