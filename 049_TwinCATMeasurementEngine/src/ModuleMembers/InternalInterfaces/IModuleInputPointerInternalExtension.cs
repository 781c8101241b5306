using System.IO;

namespace TwinCAT.Measurement.Engine.ModuleMembers.InternalInterfaces
{
    /// <summary>
    /// The link logic of module input pointers (data pointers): linking to a source, checking the data type and size,
    /// and writing the link data to the runtime. Link data is one entry per pointer: source object id, source parameter id,
    /// byte size, context id (4 x 4 bytes); an empty entry (zeros) unlinks it.
    /// </summary>
    internal static class IModuleInputPointerInternalExtension
    {
        internal const int LINK_DATA_SIZE = 16;

        /// <summary>Link data of count unlinked pointers.</summary>
        internal static byte[] GetEmptyLinkData(int count) => new byte[Math.Max(count, 0) * LINK_DATA_SIZE];

        internal static void SetLink(this IModuleInputPointer_Internal sink, Environment env, IDataPointerSource source)
            => sink.AddLink(env, (IDataPointerSource_Internal)source, null, false);

        /// <summary>
        /// Links the pointer to the source (to one element of it with an index); a null source removes the link.
        /// </summary>
        internal static void AddLink(this IModuleInputPointer_Internal sink, Environment env, IDataPointerSource_Internal source, long[] index, bool isLoading)
        {
            if (source == null)
            {
                sink.RemoveLinkEx();
                return;
            }
            if (sink.Link?.Source == source && index == null) return;
            sink.Link = index == null ? new Link(env, source, sink) : new SubLink(env, source, sink, index);
            sink.LinkCallbackRefreshEx(source, isLoading);
        }

        /// <summary>After a (re)link: auto-size parameters follow the source, and the link callback runs.</summary>
        internal static void LinkCallbackRefreshEx(this IModuleInputPointer_Internal sink, IDataPointerSource_Internal source, bool isLoading)
        {
            if (!isLoading && sink.HasAutoSizeParameter) sink.SetAutoSizeParameter(source);
            sink.RaiseLinkCallbackCalled(new List<string> { source.SymbolName });
        }

        internal static void RemoveLinkEx(this IModuleInputPointer_Internal sink) => sink.Link = null;

        internal static void RemoveLinkEx(this IModuleInputPointer_Internal sink, IDataPointerSource_Internal source)
        {
            if (sink.Link?.Source == source) sink.Link = null;
        }

        internal static void ClearLinksEx(this IModuleInputPointer_Internal sink) => sink.Link = null;

        /// <summary>The auto-size parameters take the element count of the source.</summary>
        internal static bool SetAutoSizeParameter(this IModuleInputPointer_Internal sink, Environment env, ILinkableSource source)
        {
            bool set = false;
            foreach (var parameter in sink.AutoSizeParameters)
            {
                long count = source.IsArray ? Math.Max(source.NumSubSymbols, 1) : 1;
                set |= parameter.TryWriteValue(count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            return set;
        }

        private static (Guid Guid, string Name) TypeOf(IModuleInputPointer_Internal sink) => sink switch
        {
            ModuleMember member => (member.TypeGuid, member.TypeName),
            CustomMember member => (member.TypeGuid, member.TypeName),
            _ => (Guid.Empty, string.Empty),
        };

        /// <summary>The source fits if the types are equal, or the pointer takes any type and the sizes match.</summary>
        internal static Result CheckDataType(this IModuleInputPointer_Internal sink, Environment env, ILinkableSource source, bool nosublink)
        {
            if (source == null) return "No source.";
            var type = TypeOf(sink);
            if (sink.HasDynamicDataType || type.Guid == Guid.Empty || type.Guid == source.TypeGuid) return Result.Success;
            if (!nosublink && source.IsArray && source.BaseTypeGuid == type.Guid) return Result.Success;
            return $"'{source.TypeName}' of '{source.Name}' does not fit '{type.Name}' of '{sink.Name}'.";
        }

        internal static bool Fits(this IModuleInputPointer_Internal sink, Environment env, string type, long byteSize, bool isArray, long arrayLength, string baseType)
        {
            if (sink.HasDynamicDataType) return true;
            string name = TypeOf(sink).Name;
            if (string.Equals(name, type, StringComparison.OrdinalIgnoreCase)) return true;
            return isArray && string.Equals(name, baseType, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The link data the runtime object gets for the pointer (empty while it is unlinked or disabled).</summary>
        internal static void WriteLinkEx(this IModuleInputPointer_Internal sink, BinaryWriter writer)
        {
            var link = sink.Link;
            if (link == null || !link.Enabled || !link.IsValid)
            {
                writer.Write(GetEmptyLinkData(1));
                return;
            }
            Symbol acquisition = link.Source.Acquisition;
            uint offset = link is SubLink subLink && link.Source.IsArray && link.Source.NumSubSymbols > 0
                ? (uint)(subLink.Index.FirstOrDefault() * (link.Source.ByteSize / link.Source.NumSubSymbols)) : 0;
            writer.Write(acquisition?.IndexGroup ?? 0u);
            writer.Write((acquisition?.IndexOffset ?? 0u) + offset);
            writer.Write((uint)sink.DynamicDataSize);
            writer.Write(0u);
        }

        internal static void ActivateLink(this IModuleInputPointer_Internal sink, Environment env)
        {
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                sink.WriteLinkEx(writer);
            }
            env.RuntimeClient.WriteObjectParameter(sink.Oid, sink.Pid, stream.ToArray());
        }

        internal static void DeactivateLink(this IModuleInputPointer_Internal sink, Environment env)
            => env.RuntimeClient.WriteObjectParameter(sink.Oid, sink.Pid, GetEmptyLinkData(1));

        private static IEnumerable<IModuleInputPointer_Internal> InputPointers(IEngineContainer module)
            => module.SubMemberRecursive.OfType<IModuleInputPointer_Internal>().Where(p => p is not IArrayModuleMember || p.Link != null);

        /// <summary>Writes the links of all input pointers of a module.</summary>
        internal static void ActivateLinksEx(this IModule_Internal module)
        {
            foreach (var pointer in InputPointers(module)) pointer.ActivateLink();
        }

        internal static void DeactivateLinksEx(this IModule_Internal module)
        {
            foreach (var pointer in InputPointers(module)) pointer.DeactivateLink();
        }

        /// <summary>Unlinks everything linked to the outputs of a module.</summary>
        internal static void ClearOutVariableLinksEx(this IModule_Internal module)
        {
            foreach (var output in module.SubMemberRecursive.OfType<IModuleOutput_Internal>()) output.ClearInputLinks();
        }
    }
}
