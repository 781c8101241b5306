/*
 * Maps operator symbols from rule configurations onto the analytics comparison and math enums,
 * with NotInitalized for any text not listed.
 */
namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember;

public static class ModuleOperatorConverter
{
    #region public static

    /// <summary>
    /// Only '&lt;&gt;' maps to NotEqualTo, so '!=', spelled-out names and null all give
    /// NotInitalized.
    /// </summary>
    public static E_ALY_ComparisonOperator GetComparisionOperatorOfString(string input) => input switch
    {
        "==" => E_ALY_ComparisonOperator.Equals,
        ">=" => E_ALY_ComparisonOperator.GreaterThanOrEqualTo,
        ">" => E_ALY_ComparisonOperator.GreaterThan,
        "<=" => E_ALY_ComparisonOperator.LessThanOrEqualTo,
        "<" => E_ALY_ComparisonOperator.LessThan,
        "<>" => E_ALY_ComparisonOperator.NotEqualTo,
        _ => E_ALY_ComparisonOperator.NotInitalized,
    };
    /// <summary>
    /// '^' means PowerOf here. Input is not trimmed, so ' + ' gives NotInitalized.
    /// </summary>
    public static E_ALY_MathOperator GetMathOperatorOfString(string input) => input switch
    {
        "+" => E_ALY_MathOperator.Addition,
        "-" => E_ALY_MathOperator.Subtraction,
        "*" => E_ALY_MathOperator.Multiplication,
        "/" => E_ALY_MathOperator.Division,
        "^" => E_ALY_MathOperator.PowerOf,
        "%" => E_ALY_MathOperator.Modulo,
        _ => E_ALY_MathOperator.NotInitalized,
    };

    #endregion
}
