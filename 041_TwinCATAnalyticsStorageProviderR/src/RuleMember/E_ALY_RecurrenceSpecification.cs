namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember;

/// <summary>
/// Values of the recurrence specification parameter of the calendar module (written by name).
/// </summary>
public enum E_ALY_RecurrenceSpecification
{
    Last,
}
