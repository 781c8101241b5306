/*
 * Picks the first or the last matching weekday; this type has no JSON converter.
 */
namespace TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline
{
    public enum WeekdayIndex
    {
        First,

        Last
    }
}
