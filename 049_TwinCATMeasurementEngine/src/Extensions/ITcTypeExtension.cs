/*
 * Classifies TwinCAT type-system entries as array, struct or enum, and lists an enum's member
 * texts as a value preview.
 */
using System.Collections.Generic;
using Privalix.TwinCAT.TypeSystem;

namespace TwinCAT.Measurement.Engine.Extensions;

internal static class ITcTypeExtension
{
    internal static bool IsStruct(this ITcType type)
    {
        // Arrays are checked first, so an array type never counts as a struct, even if it has
        // sub-items.
        if (!type.IsArray())
        {
            return type.SubItems.Size > 0;
        }

        return false;
    }

    internal static bool IsArray(this ITcType type)
    {
        return type.ArrayInfos.Size > 0;
    }

    internal static bool IsEnum(this ITcType type)
    {
        return type.TypeCategory == TcTypeCategory.Enum;
    }

    internal static IEnumerable<object> GetValuePreview(this ITcType type)
    {
        // A null or non-enum type yields an empty sequence rather than throwing.
        if (type != null && type.IsEnum())
        {
            foreach (ITcEnumInfo enumInfo in type.EnumInfos)
            {
                yield return enumInfo.Text.Text;
            }
        }
    }
}
