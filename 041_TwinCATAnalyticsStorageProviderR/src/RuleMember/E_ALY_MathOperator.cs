namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember;

/// <summary>
/// Values of the mathematical operator parameter of the math operation modules (written by name).
/// </summary>
public enum E_ALY_MathOperator
{
    NotInitalized,
    Addition,
    Subtraction,
    Multiplication,
    Division,
    PowerOf,
    Modulo,
}
