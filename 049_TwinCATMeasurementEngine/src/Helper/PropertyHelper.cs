/*
 * Builds lists of string name/value property pairs. Names from a fixed set of known attribute
 * names are replaced by the matching string literal. WBC_Usage values from a small known set are
 * replaced the same way. Since C# literals are interned, equal names and values stored this way
 * share one string instance. Add and TryAdd go through this replacement, while AddUncached stores
 * the strings exactly as passed.
 */
using System.Collections.Generic;

namespace TwinCAT.Measurement.Engine.Helper;

internal static class PropertyHelper
{
    public static void Add(this List<KeyValuePair<string, string>> list, string name, string value)
    {
        list.Add(CreateProperty(name, value));
    }

    public static void AddUncached(this List<KeyValuePair<string, string>> list, string name, string value)
    {
        list.Add(new KeyValuePair<string, string>(name, value));
    }

    /// <summary>
    /// Contains uses KeyValuePair equality, which compares both name and value by string content. A
    /// pair with the same name but a different value is still added. False is returned only for an
    /// exact duplicate.
    /// </summary>
    public static bool TryAdd(this List<KeyValuePair<string, string>> list, string name, string value)
    {
        KeyValuePair<string, string> keyValuePair = CreateProperty(name, value);
        if (list.Contains(keyValuePair))
        {
            return false;
        }

        list.Add(keyValuePair);
        return true;
    }

    internal static KeyValuePair<string, string> CreateProperty(string name, string value)
    {
        CacheName(ref name, ref value);
        return new KeyValuePair<string, string>(name, value);
    }

    /// <summary>
    /// Wraps the lookup so that CreateProperty can update name and value in one call.
    /// </summary>
    private static void CacheName(ref string name, ref string value)
    {
        name = CacheName(name, ref value);
    }

    /// <summary>
    /// Matching is exact and case-sensitive. Unknown names are returned unchanged, and only
    /// WBC_Usage also has its value replaced.
    /// </summary>
    private static string CacheName(string name, ref string value)
    {
        switch (name)
        {
            case "WBC_Usage":
                value = CacheWBCUsageValue(value);
                return "WBC_Usage";
            case "WBC_Category":
                return "WBC_Category";
            case "WBC_Related":
                return "WBC_Related";
            case "WBC_Description":
                return "WBC_Description";
            case "WBC_NeedDisconnect":
                return "WBC_NeedDisconnect";
            case "WBC_ExclusiveMapping":
                return "WBC_ExclusiveMapping";
            case "WBC_EffectedByParameter":
                return "WBC_EffectedByParameter";
            case "WBC_ScopeRelated":
                return "WBC_ScopeRelated";
            case "WBC_ScopeRelatedMethods":
                return "WBC_ScopeRelatedMethods";
            case "WBC_Eventtype":
                return "WBC_Eventtype";
            case "WBC_UseAsLinkVariable":
                return "WBC_UseAsLinkVariable";
            case "WBC_ReferencedDetailedAnalysisVariable":
                return "WBC_ReferencedDetailedAnalysisVariable";
            case "WBC_DetailedAnalysisVariable":
                return "WBC_DetailedAnalysisVariable";
            case "WBC_AutoAssignLinkName":
                return "WBC_AutoAssignLinkName";
            case "WBC_DynamicDataArea":
                return "WBC_DynamicDataArea";
            case "WBC_DisplayPrefix":
                return "WBC_DisplayPrefix";
            case "WBC_SizeRelationParameter":
                return "WBC_SizeRelationParameter";
            case "WBC_SizeFactor":
                return "WBC_SizeFactor";
            case "WBC_AdditionalSize":
                return "WBC_AdditionalSize";
            case "WBC_DisplayColor":
                return "WBC_DisplayColor";
            case "WBC_ValueAccess":
                return "WBC_ValueAccess";
            case "WBC_OversamplingCategory":
                return "WBC_OversamplingCategory";
            case "WBC_OversamplingParameter":
                return "WBC_OversamplingParameter";
            case "WBC_RuntimeChange":
                return "WBC_RuntimeChange";
            case "WBC_DisplayName":
                return "WBC_DisplayName";
            case "DisplayMinValue":
                return "DisplayMinValue";
            case "DisplayMaxValue":
                return "DisplayMaxValue";
            default:
                return name;
        }
    }

    /// <summary>
    /// Values outside the five listed ones, null included, fall to the discard arm and pass through
    /// unchanged.
    /// </summary>
    private static string CacheWBCUsageValue(string value)
    {
        return value switch
        {
            "Hide" => "Hide",
            "Show" => "Show",
            "Optional" => "Optional",
            "CodeGen" => "CodeGen",
            "Property" => "Property",
            _ => value,
        };
    }
}
