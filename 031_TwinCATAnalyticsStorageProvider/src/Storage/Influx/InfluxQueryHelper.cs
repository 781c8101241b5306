namespace TwinCAT.Analytics.StorageProvider.Storage.Influx;

/// <summary>
/// Builds the literals and predicates the store puts into its Flux queries and delete requests,
/// so that names taken from recordings cannot break out of their quotes.
/// </summary>
internal static class InfluxQueryHelper
{
    /// <summary>
    /// The tag every point carries with its record ID (DataStorageItem_InfluxDB writes it).
    /// </summary>
    private const string RecordIDTagName = "RecordID";

    /// <summary>
    /// A Flux string literal: e.g. Line "A" gives "Line \"A\"". Backslashes, quotes and the
    /// interpolation start "${" are escaped.
    /// </summary>
    public static string QuoteStringLiteral(string value)
    {
        return "\"" + (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("${", "\\${") + "\"";
    }

    /// <summary>
    /// The predicate of a delete request: the measurement, and with a value only the points of
    /// that record, e.g. _measurement="Line" AND RecordID="7".
    /// </summary>
    public static string BuildDeletePredicate(string measurement, string value)
    {
        string predicate = "_measurement=" + QuoteDeleteValue(measurement);
        if (value != null)
            predicate += " AND " + RecordIDTagName + "=" + QuoteDeleteValue(value);
        return predicate;
    }

    private static string QuoteDeleteValue(string value)
    {
        return "\"" + (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}
