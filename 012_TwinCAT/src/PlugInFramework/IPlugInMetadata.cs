/*
 * Declares the name, version and Guid a plug-in identifies itself by; IPlugIn inherits it.
 */
using System;

namespace TwinCAT.PlugInFramework
{
    public interface IPlugInMetadata
    {
        #region [Properties]

        
        string PlugInName { get; }
        Version PlugInVersion { get; }
        Guid PlugInGuid { get; }

        #endregion
    }
}
