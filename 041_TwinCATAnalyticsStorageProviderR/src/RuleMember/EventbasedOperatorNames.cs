/*
 * Tells whether an operator string means equality ('==', 'Equals') or inequality ('<>', '!=',
 * 'NotEquals'); matching is exact and case-sensitive.
 */
namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember;

public static class EventbasedOperatorNames
{
    #region public static
    public static bool IsEquals(string selectedOperator) => selectedOperator == "==" || selectedOperator == "Equals";
    public static bool IsNotEquals(string selectedOperator) => selectedOperator == "<>" || selectedOperator == "!=" || selectedOperator == "NotEquals";
    #endregion
}
