/*
 * A reflection property type that adds nothing to ReflectionProperty and passes both constructor
 * forms straight to it.
 */
using System.Reflection;

namespace TwinCAT.Measurement.Engine
{
    public class TcReflectionProperty : ReflectionProperty
    {
        public TcReflectionProperty(string name, string typeName) : base(name, typeName) { }
        public TcReflectionProperty(PropertyInfo info) : base(info) { }
    }
}
