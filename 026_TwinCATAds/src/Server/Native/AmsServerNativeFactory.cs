/*
 * Exposes AmsServerNative to MEF as an IAmsServerFactory tagged with Ads protocol and PInvoke port
 * metadata, so a host selecting factories by that metadata gets the native implementation.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Threading;

namespace TwinCAT.Ads.Server.Native
{
    /// <summary>
    /// Response on To get an <see cref="IAmsServer">IAmsServer</see> using MEF
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Export(typeof(IAmsServerFactory))]
    [ExportMetadata("AmsServer", "Ams")]
    [ExportMetadata("AmsChannelProtocol", ChannelProtocol.Ads)]
    [ExportMetadata("AmsChannelPort", ChannelPortType.PInvoke)]
    public class AmsServerNativeFactory : IAmsServerFactory
    {
        /// <summary>
        /// Counts created servers; Create runs the native API startup only while this is zero, that
        /// is on the first creation.
        /// </summary>
        private static int s_counter = 0;
        private static object s_sync = new object();


        /// <summary>
        /// CTor to support Managed Extensibility Framework (MEF)
        /// </summary>
        public AmsServerNativeFactory()
        {

        }


        /// <inheritdoc/>
        public IAmsServer Create(Microsoft.Extensions.Configuration.IConfiguration configuration, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
        {
            // The lock covers both the zero check and the increment, so concurrent first calls run
            // the startup once.
            lock (s_sync)
            {
                if (s_counter == 0)
                {
                    TcAmsServerPInvoke.AmsServerAPIStartup();
                }
                Interlocked.Increment(ref s_counter);
            }
            return new AmsServerNative(configuration, loggerFactory);
        }

    }
}
