namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember;

/// <summary>
/// Values of the logic operator parameter of the logic operation modules (written by name).
/// </summary>
public enum E_ALY_LogicOperator
{
    AND_,
    OR_,
}
