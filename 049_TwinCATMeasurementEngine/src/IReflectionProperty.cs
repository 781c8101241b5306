/*
 * Wraps a reflected PropertyInfo as an engine container with name/value string pairs, a type name
 * and added sub-members, and converts it to an ITcPropertyCollection.
 */
using System.Collections.Generic;
using Privalix.TwinCAT.TypeSystem;

namespace TwinCAT.Measurement.Engine
{
    public interface IReflectionProperty : IEngineContainer
    {
        List<KeyValuePair<string, string>> Properties { get; }

        System.Reflection.PropertyInfo Raw { get; }

        string TypeName { get; }

        void AddSubMember(IEngineMember member);

        ITcPropertyCollection ToTcPropertyCollection();
    }
}
