/*
 * Builds a dynamic data area backed by a data area and parses its DataAreaDynamic XML when
 * present. Whenever the area symbol is rebuilt, the data area's symbol is recreated and its data
 * type updated.
 */
using System.Xml.Linq;
using Privalix.TwinCAT.TypeSystem;

namespace TwinCAT.Measurement.Engine
{
    internal class DynamicDataAreaOutput : DynamicDataArea
    {
        internal DynamicDataAreaOutput(Environment env, ITcDataArea dataArea, string rootName) : base(env, rootName, dataArea.Name)
        {
            // Stored before the XML check, so the data area is available, and later disposed, even
            // when there is no XML.
            DataArea = dataArea;
            if (string.IsNullOrEmpty(dataArea.Xml))
            {
                return;
            }
            XElement xml = XDocument.Parse(dataArea.Xml).Element("DataAreaDynamic");
            Parse(xml);
        }

        internal ITcDataArea DataArea { get; private set; }

        private protected override void CreateAreaSymbol()
        {
            // A rebuild clears the data area's symbols, so the new symbol replaces the old one
            // instead of sitting beside it.
            if (MainSymbol != null)
            {
                MainSymbol.Dispose();
                DataArea.Symbols.RemoveAll();
            }
            using (var tyepRef = AreaType.CreateTypeRef())
            {
                MainSymbol = DataArea.Symbols.CreateItem(Name, tyepRef, DataArea.IndexOffset, TcDataAreaSymbolFlags.DynamicDataArea, 0, 0, DataArea.Properties);
                // The new symbol gets a zero-filled value buffer sized to its type for the target.
                byte[] bytes = new byte[MainSymbol.Type.GetByteSize(_Env.Target)];
                var typedBuffer = MainSymbol.Type.CreateValue(_Env.Target, bytes);
                MainSymbol.AttachBuffer(2, typedBuffer);
            }
            DataArea.UpdateDataType();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DataArea.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
