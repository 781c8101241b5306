namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember;

/// <summary>
/// Values of the compare mode parameter of the string compare module (written by name).
/// </summary>
public enum E_ALY_StringCompareMode
{
    Equals,
    Contains,
    BeginsWith,
}
