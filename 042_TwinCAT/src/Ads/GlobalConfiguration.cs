/*
 * Process-wide static holder for an IConfiguration and an ILoggerFactory that callers assign. The
 * AmsRouter section accessor and the dump methods all read whichever configuration is currently
 * assigned, so replacing it changes their later results. Each dump formats key/value pairs one per
 * line as 'key' : 'value' and yields an empty string while no configuration is set.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Text;

namespace TwinCAT.Ads;

public static class GlobalConfiguration
{
    private static IConfiguration? s_configuration;

    private static ILoggerFactory? s_loggerFactory;

    public static IConfiguration? Configuration
    {
        get
        {
            return s_configuration;
        }
        set
        {
            s_configuration = value;
        }
    }

    public static ILoggerFactory? LoggerFactory
    {
        get
        {
            return s_loggerFactory;
        }
        set
        {
            s_loggerFactory = value;
        }
    }

    public static IConfigurationSection? AmsRouterConfigurationSection
    {
        get
        {
            IConfigurationSection? result = null;
            // The result is null only when no configuration is set; GetSection returns an empty
            // section rather than null for a missing key.
            if (s_configuration != null)
            {
                result = s_configuration.GetSection("AmsRouter");
            }
            return result;
        }
    }

    public static string DumpAmsRouterConfiguration()
    {
        return DumpSection("AmsRouter");
    }

    public static string DumpSection(string section)
    {
        StringBuilder stringBuilder = new StringBuilder();
        if (s_configuration != null)
        {
            IConfigurationSection section2 = s_configuration.GetSection(section);
            // AsEnumerable yields the section itself and every descendant under full
            // colon-separated keys; entries without a value print as ''.
            foreach (KeyValuePair<string, string?> item in section2.AsEnumerable())
            {
                stringBuilder.AppendLine($"'{item.Key}' : '{item.Value}'");
            }
        }
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Uses the same format as DumpSection, but walks the whole configuration tree instead of one
    /// section.
    /// </summary>
    public static string Dump()
    {
        StringBuilder stringBuilder = new StringBuilder();
        if (s_configuration != null)
        {
            foreach (KeyValuePair<string, string?> item in s_configuration.AsEnumerable())
            {
                stringBuilder.AppendLine($"'{item.Key}' : '{item.Value}'");
            }
        }
        return stringBuilder.ToString();
    }
}
