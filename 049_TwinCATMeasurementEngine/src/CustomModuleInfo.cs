namespace TwinCAT.Measurement.Engine;

/// <summary>
/// Represents the static maintained information about a certein Presentations object. 
/// </summary>
public abstract class CustomModuleInfo : IModuleInfo
{
    protected Guid _Guid;
    protected string _Description;
    protected string _DisplayName;
    protected bool _IsVisualizationOnly;
    protected bool _IsHelperModule;
    protected string _Name;
    /// <summary>
    /// Hidden in the insert menu unless a subclass changes it.
    /// </summary>
    protected bool _IsHidden = true;
    protected ITcPropertyCollection _Properties;

    /// <summary>
    /// Every module reports the same class factory and the group "Communication".
    /// </summary>
    public string ClassFactory => "TcMeasKernel";

    public string ClassFactoryId => String.Empty;

    public Guid Clsid => _Guid;

    /// <summary>
    /// Provides detailed descriptive help text for the Presentations object.
    /// </summary>
    public abstract string HelpString { get; }

    public Guid ConfigId => _Guid;

    /// <summary>
    /// Provides a brief description of the Data Processing object.
    /// </summary>
    public string Description => _Description;

    /// <summary>
    /// Provides a display name for the Data Processing object.
    /// </summary>
    public string DisplayName => _DisplayName;

    public string GroupName => "Communication";

    public Guid Guid => _Guid;

    public bool HasAnalyticsWorkbenchSupport => true;

    public bool IsVisualizationOnly => _IsVisualizationOnly;

    public bool IsHelperModule => _IsHelperModule;

    /// <summary>
    /// Indicates whether the Data Processing object is hidden in the insert menu
    /// </summary>
    public virtual bool IsHidden => _IsHidden;

    public bool IsLambda => false;

    public LambdaState LambdaState => LambdaState.None;

    public Guid LibraryId => Guid.Empty;

    public virtual string Name => _Name;

    public string Path => String.Empty;

    public ITcPropertyCollection Properties => _Properties;

    public string TcSmClass => String.Empty;

    /// <summary>
    /// Icons and images are accepted but ignored.
    /// </summary>
    protected void SetIcon(string value)
    { }

    protected void SetImage(string value)
    { }

    protected abstract void SetProperties(List<KeyValuePair<string, string>> props);
}
