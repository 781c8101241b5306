namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember;

/// <summary>
/// Values of the timer mode parameter of the timer module (written by name): TP is a pulse timer.
/// </summary>
public enum E_ALY_TimerMode
{
    TP,
}
