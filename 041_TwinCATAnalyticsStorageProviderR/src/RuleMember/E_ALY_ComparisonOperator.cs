namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember;

/// <summary>
/// Values of the comparison operator parameters of the compare modules (written by name).
/// </summary>
public enum E_ALY_ComparisonOperator
{
    NotInitalized,
    Equals,
    NotEqualTo,
    GreaterThan,
    GreaterThanOrEqualTo,
    LessThan,
    LessThanOrEqualTo,
}
