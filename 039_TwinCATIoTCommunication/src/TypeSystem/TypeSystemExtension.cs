/*
 * Extension helpers that read name-value pairs as unsigned 32-bit numbers, find one by predicate
 * with a fallback, and resolve a type's base type through that type's own type system.
 */
namespace TwinCAT.IoT.Communication.TypeSystem
{
    using System;
    using System.Linq;
    using Privalix.TwinCAT.TypeSystem;

    internal static class TypeSystemExtension
    {
        internal static uint GetUINT32(this ITcNvp nvp)
        {
            return (uint)nvp.Value;
        }

        internal static uint GetValue(this ITcNvpCollection collection, Func<ITcNvp, bool> predicate, uint defaultValue = default)
        {
            // OfType skips entries that are not pairs; when none matches, defaultValue (0 unless
            // given) is returned.
            var nvp = collection.OfType<ITcNvp>().FirstOrDefault(predicate);
            return nvp == null ? defaultValue : nvp.GetUINT32();
        }

        internal static ITcType ResolveBaseType(this ITcType Type)
        {
            return Type.BaseTypeRef.ResolveType(Type.TypeSystem);
        }
    }
}
