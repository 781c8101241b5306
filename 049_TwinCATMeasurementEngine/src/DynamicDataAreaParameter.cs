/*
 * Builds a dynamic data area from an array parameter and writes its computed dimensions back into
 * that parameter, which then serves as the main symbol. The layout comes from the type property
 * WBC_DynamicDataArea when it is set. Otherwise a WBC_SizeRelationParameter parameter property
 * yields a single dimension sized by the named parameter. With neither property, only the
 * parameter and its name are set.
 */
using System.Xml.Linq;
using Privalix.TwinCAT.TypeSystem;
using TwinCAT.Measurement.Engine.Definition;

namespace TwinCAT.Measurement.Engine
{
    internal class DynamicDataAreaParameter : DynamicDataArea
    {
        public string ParameterName { get; private set; }

        internal ITcArrayParameter Parameter { get; private set; }

        internal DynamicDataAreaParameter(Environment env, ITcArrayParameter parameter, string rootName) : base(env, rootName, "")
        {
            Parameter = parameter;
            ParameterName = parameter.Name;
            string xml = parameter.Type.Properties.LookupItemByName("WBC_DynamicDataArea", true)?.Value;
            if (!string.IsNullOrEmpty(xml))
            {
                XElement element = XDocument.Parse(xml).Element("Xml").Element("DataAreaDynamic");
                Parse(element);
            }
            else
            {
                var relationPara = parameter.ParameterProperties.LookupItemByName("WBC_SizeRelationParameter", true);
                if (relationPara != null)
                {
                    string relationParaName = relationPara.Value;
                    Name = parameter.Name;
                    // A DisplayName parameter property overrides the area's name, falling back to
                    // the parameter's display text.
                    string displayName = parameter.ParameterProperties.LookupItemByName("DisplayName", true)?.Value;
                    if (displayName == null)
                    {
                        displayName = parameter.DisplayName.Text;
                    }
                    DisplayName = DynamicName.FromString(displayName);
                    // The current sub-symbol count seeds the size. The dimension's own display
                    // name is always the parameter's display text, even when the DisplayName
                    // property overrides the area's name.
                    DynamicDataAreaDimension dimension = new DynamicDataAreaDimension(relationParaName, parameter.NumSubSymbols, parameter.DisplayName.Text);
                    _Dimensions = new DynamicDataAreaDimension[] { dimension };
                    BaseTypeId = parameter.Type.BaseTypeRef.TypeGuid;
                    BaseTypeName = parameter.Type.BaseTypeRef.TypeName;
                    CreateBaseType();
                }
            }
        }
        private protected override void CreateAreaSymbol()
        {
            // Dimensions are matched to the parameter's dimensions by position from 0, not by
            // their Index. Each one is read, given the new lower bound and element count, and
            // written back.
            for (int dim = 0; dim < _Dimensions.Length; dim++)
            {
                var dimData = Parameter.GetDim(dim);
                dimData.lBound = _Dimensions[dim].Lower;
                dimData.Elements = (int)_Dimensions[dim].Size;
                Parameter.SetDim(dim, dimData);
            }
            MainSymbol = Parameter;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The parameter is owned here and is disposed together with the area.
                Parameter.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
