/*
 * Builds a dynamic data area from an array data pointer, parsing the pointer's XML root element
 * when present and otherwise keeping only the name. Each rebuild of the area symbol disposes the
 * previous main symbol before creating a new one.
 */
using System.Xml.Linq;
using Privalix.TwinCAT.TypeSystem;

namespace TwinCAT.Measurement.Engine
{
    internal class DynamicDataAreaInputPointer : DynamicDataArea
    {
        internal DynamicDataAreaInputPointer(Environment env, ITcArrayDataPointer daPointer, string rootName) : base(env, rootName, daPointer.Name)
        {
            if (string.IsNullOrEmpty(daPointer.Xml))
            {
                return;
            }
            XElement xml = XElement.Parse(daPointer.Xml);
            Parse(xml);
        }
        private protected override void CreateAreaSymbol()
        {
            MainSymbol?.Dispose();
            MainSymbol = AreaType.CreateSymbol(Name);
        }
    }
}
