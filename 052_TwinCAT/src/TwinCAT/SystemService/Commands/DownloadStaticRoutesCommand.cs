using System.IO;
using System.Xml.Linq;
using TwinCAT.Ads;
using TwinCAT.Core;
using TwinCAT.SystemService.IO;

namespace TwinCAT.SystemService.Commands
{
    /// <summary>
    /// Reads the static route configuration (StaticRoutes.xml in the target directory) of a system;
    /// <see cref="Result"/> holds it as XML.
    /// </summary>
    public class DownloadStaticRoutesCommand : DownloadTargetFileCommand
    {
        private XDocument? _result;

        public DownloadStaticRoutesCommand(AmsNetId netId, CommandContext context)
            : base(netId, "StaticRoutes.xml", StandardDirectory.TargetDir, context)
        {
        }

        /// <summary>Gets the route configuration (null before a successful run).</summary>
        public XDocument? Result => _result;

        protected override void OnDownloaded(byte[] data)
        {
            using var stream = new MemoryStream(data);
            _result = XDocument.Load(stream);
        }
    }
}
