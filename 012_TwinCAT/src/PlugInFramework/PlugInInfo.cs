using System.Globalization;
using TwinCAT.Core;

namespace TwinCAT.PlugInFramework;

/// <summary>
/// Provides basic information about a plug-in, without necessarily having to
/// load necessary assemblies.
/// </summary>
public class PlugInInfo
{
    string _plugInName;
    Version _plugInVersion;

    string _className;
    string _assemblyName;

    bool _loadOnStartup;
    private bool _initializing;
    private IPlugIn? _plugIn;
    Exception? _error;

    /// <summary>
    /// A unique identifier, used for resolving and persistence.
    /// </summary>
    private Guid _uniqueId = Guid.Empty;

    /// <summary>
    /// Constructs a new plug-in info
    /// </summary>
    public PlugInInfo(string className, string assemblyName, string plugInName, Guid id, bool loadOnStartup)
    {
        ArgumentNullException.ThrowIfNull(className);
        ArgumentNullException.ThrowIfNull(assemblyName);
        _className = className;
        _assemblyName = assemblyName;
        _loadOnStartup = loadOnStartup;
        // A null name falls back to the class name.
        if (plugInName != null)
        {
            _plugInName = plugInName;
        }
        else
        {
            // set to default name
            _plugInName = className;
        }

        // The version starts as 0.0 until Align copies it from a loaded plug-in.
        _uniqueId = id;
        // Needs to be set later...
        _plugInVersion = new Version();
    }

    /// <summary>
    /// Constructs a <see cref="PlugInInfo" /> from an existing plug-in instance.
    /// </summary>
    public PlugInInfo(IPlugIn plugIn)
    {
        ArgumentNullException.ThrowIfNull(plugIn);

        // Built from a live instance, so the class and assembly names stay null, and ClassName and
        // AssemblyName return null for this info.
        _className = null;
        _assemblyName = null;
        _loadOnStartup = false;
        _plugInName = plugIn.PlugInName;
        _uniqueId = plugIn.PlugInGuid;
        _plugInVersion = plugIn.PlugInVersion;
        _plugIn = plugIn;
    }

    /// <summary>
    /// Helper method defined to avoid ambiguity when compiling (due to implicit casts between reference types)
    /// </summary>
    public static PlugInInfo Create(IPlugIn plugIn) => new PlugInInfo(plugIn);

    /// <summary>
    /// Gets the name of the plug-in
    /// </summary>
    public string PlugInName
    {
        get
        {
            return _plugInName;
        }
    }

    /// <summary>
    /// Gets the unique ID of plug-in
    /// </summary>
    public Guid PlugInGuid
    {
        get
        {
            return (_uniqueId);
        }
    }

    /// <summary>
    /// Gets the version of the plug-in.
    /// </summary>
    public Version PlugInVersion
    {
        get
        {
            return _plugInVersion;
        }
    }

    /// <summary>
    /// Gets the name of the class implementing the plug-in.
    /// </summary>
    public string ClassName
    {
        get { return (_className); }
    }

    /// <summary>
    /// Gets the name of the assembly containing the plug-in.
    /// </summary>
    public string AssemblyName
    {
        get { return _assemblyName; }
    }

    /// <summary>
    /// True if plug-in shall be set up during startup.
    /// </summary>
    public bool LoadOnStartup
    {
        get { return (_loadOnStartup); }
    }

    /// <summary>
    /// Call IPlugIn.OnStartupCompleted();
    /// </summary>
    /// <param name="progress"></param>
    public void OnStartupCompleted(IProgressProvider progress)
    {
        // Skipped when the plug-in already reports ready. The initializing flag is cleared either
        // way.
        if ((_plugIn != null) && !_plugIn.IsPlugInReady)
        {
            _plugIn.OnStartupCompleted(progress);
        }
        _initializing = false;
    }

    /// <summary>
    /// true if the plug-in reports its startup as complete
    /// </summary>
    public bool StartupComplete
    {
        get
        {
            return (_plugIn != null && _plugIn.IsStartupComplete);
        }
    }

    /// <summary>
    /// true if the plug-in reports its startup as completed
    /// </summary>
    public bool StartupCompleted
    {
        get
        {
            return (_plugIn != null && _plugIn.IsStartupCompleted);
        }
    }

    /// <summary>
    /// Calls IPlugIn.OnStartupComplete.
    /// </summary>
    /// <param name="progress"></param>
    public void OnStartupComplete(IProgressProvider progress)
    {
        // Set before the plug-in is called, so IsPlugInReady reports false until
        // OnStartupCompleted clears it. Call this first.
        _initializing = true;

        if ((_plugIn != null) && !_plugIn.IsStartupComplete)
        {
            _plugIn.BeforeStartupComplete();
            _plugIn.OnStartupComplete(progress);
        }
    }

    /// <summary>
    /// true if system is currently starting up.
    /// </summary>
    public bool IsInitializing
    {
        get
        {
            return _initializing;
        }
    }

    /// <summary>
    /// true if the plugin associated with this info is in the process of shutting down
    /// </summary>
    public bool IsPlugInShuttingDown
    {
        get { return (_plugIn != null && _plugIn.IsPlugInShuttingDown); }
    }

    /// <summary>
    /// Does nothing when no plug-in is attached.
    /// </summary>
    public void BeforeDisconnect()
    {
        if (_plugIn != null)
            _plugIn.BeforeDisconnect();
    }

    /// <summary>
    /// Calls IPlugIn.OnDisconnection and removes any references to the plug-in.
    /// </summary>
    /// <param name="progress"></param>
    public void OnDisconnection(IProgressProvider progress)
    {
        if (_plugIn != null) { _plugIn.OnDisconnection(progress); }
        _initializing = false;
        // Dropping the reference makes every state property report false and PlugIn return null
        // afterwards.
        _plugIn = null;
    }

    /// <summary>
    /// True if plug-in has been started, notified and haven't been shut down.
    /// </summary>
    public bool IsPlugInReady
    {
        get
        {
            // Also false between OnStartupComplete and OnStartupCompleted, even if the plug-in
            // itself reports ready.
            return (_plugIn != null && !_initializing && _plugIn.IsPlugInReady);
        }
    }

    public IPlugIn? PlugIn
    {
        get
        {
            return _plugIn;
        }
    }

    /// <summary>
    /// Replaces any current instance, with no null check.
    /// </summary>
    public void SetPlugIn(IPlugIn plugIn)
    {
        _plugIn = plugIn;
    }


    public void SetStartupError(Exception ex)
    {
        ArgumentNullException.ThrowIfNull(ex);

        CoreModule.TracePlugIn.TraceError("Exception in IPlugIn.OnStartupComplete of " + ClassName, ex);
        // The failed instance is released, while HasFailed and StartupError keep the cause. A null
        // ClassName concatenates as empty text.
        _plugIn = null;
        _error = ex;
    }

    public Exception? StartupError
    {
        get { return (_error); }
    }

    public bool HasFailed
    {
        get
        {
            return _error != null;
        }
    }

    /// <summary>
    /// Align the info to plug-in (override settings from metadata)
    /// </summary>
    /// <param name="plugIn"></param>
    public void Align(IPlugIn plugIn)
    {
        ArgumentNullException.ThrowIfNull(plugIn);
        // An existing instance is kept, but the name, version and GUID are always taken from the
        // argument.
        if (_plugIn == null)
        {
            _plugIn = plugIn;
        }

        _plugInName = plugIn.PlugInName;
        _plugInVersion = plugIn.PlugInVersion;
        _uniqueId = plugIn.PlugInGuid;
    }

    /// <summary>
    /// ToString
    /// </summary>
    public override string ToString()
    {
        return string.Format(CultureInfo.InvariantCulture, "{0} ({1}, {2})",
                _plugInName, _plugInVersion.ToString(2), _uniqueId);
    }
}
