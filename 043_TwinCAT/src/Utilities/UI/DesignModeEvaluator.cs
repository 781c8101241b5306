/*
 * Reports whether code runs inside the designer by checking the host process name.
 * ForceProcessingMode starts true, so DesignMode stays false until it is cleared.
 */
namespace TwinCAT.Utilities.UI;

using System.Diagnostics;

/// <summary>
/// Determine the Form design mode state
/// </summary>
public static class DesignModeEvaluator
{
    private static bool _forceProcessingMode = true;

    public static bool ForceProcessingMode
    {
        get => _forceProcessingMode;
        set => _forceProcessingMode = value;
    }

    public static bool DesignMode
    {
        get
        {
            if (_forceProcessingMode)
            {
                return false;
            }

            // Only an exact, case-sensitive match on "devenv" counts as design mode.
            return Process.GetCurrentProcess().ProcessName == "devenv";
        }
    }


    public static bool ProcessingMode => !DesignMode;
}
