using System.ComponentModel.Composition;

namespace TwinCAT.PlugInFramework;

/// <summary>
///  Exports a plugin class
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
[MetadataAttribute]
public sealed class PlugInExportAttribute : ExportAttribute
{
    /// <summary>
    /// Constructs a new plug-in attribute
    /// </summary>
    /// <param name="plugInName">name of the plug-in</param>
    /// <param name="plugInVersion">version of plug-in</param>
    /// <param name="plugInGuid">GUID of plug-in</param>
    public PlugInExportAttribute(string plugInName, string plugInVersion, string plugInGuid)
            : base(typeof(IPlugIn))
    {
        PlugInName = plugInName;
        // Parse throws on malformed text, so a bad version or GUID string fails when the attribute
        // is instantiated. The version needs at least major.minor, for example "1.2".
        PlugInVersion = Version.Parse(plugInVersion);
        PlugInGuid = Guid.Parse(plugInGuid);
    }

    /// <summary>
    /// Each plug-in is identified by a name. 
    /// </summary>
    public string PlugInName { get; private set; }

    /// <summary>
    /// Plug-in Version information
    /// </summary>
    public Version PlugInVersion { get; private set; }

    /// <summary>
    /// A unique id of the plug-in
    /// </summary>
    public Guid PlugInGuid { get; private set; }
}
