/*
 * Command that transfers StaticRoutes.xml in the target's TargetDir, taking the content either
 * from a stream or from a file path. Both constructors leave all transfer work to
 * UploadTargetFileCommand and afterwards only set the inherited overwrite flag.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using TwinCAT;
using TwinCAT.Ads;
using TwinCAT.Core;
using TwinCAT.SystemService.IO;


#pragma warning disable CS8618
#pragma warning disable CS8611
#pragma warning disable CS8618

namespace TwinCAT.SystemService.Commands
{
    /// <summary>
    /// Retrieves the contents of the static route file
    /// </summary>
    public class UploadStaticRoutesCommand : UploadTargetFileCommand
    {      
        public UploadStaticRoutesCommand(AmsNetId netId, System.IO.Stream sourceStream, CommandContext context)
            : base(netId, "StaticRoutes.xml", sourceStream, StandardDirectory.TargetDir, context)
        {
            // This runs after the base constructor, so it takes precedence over any value the base
            // assigned.
            this.overwrite = true;
        }
               
        public UploadStaticRoutesCommand(AmsNetId netId, String file, CommandContext context)
              : base(netId, "StaticRoutes.xml", file, StandardDirectory.TargetDir, context)
        {
            this.overwrite = true;
        }        
    }
}
