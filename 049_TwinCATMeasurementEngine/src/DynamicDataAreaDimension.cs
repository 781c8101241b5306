/*
 * Describes one dimension of a dynamic data area, whose bounds and size come either from fixed
 * values or from named module parameters. A dimension is built either from an XML element or from
 * a size-parameter name and a start size. Its related parameters are then bound to module
 * parameters by registration and refreshed through UpdateRelationals. Lower and Size are read back
 * to feed DimensionInfo or an array-info collection. Registration and the name queries all walk
 * the same sequence, Related, which yields the fixed relations first and then each resize entry.
 */
using System.Xml;
using System.Xml.Linq;
using Privalix.TwinCAT.TypeSystem;

namespace TwinCAT.Measurement.Engine
{
    internal sealed class DynamicDataAreaDimension
    {
        /// <summary>
        /// Resize relations read from the XML. Unlike the single-valued relations below, there may
        /// be any number of them. They take part only in registration and the name queries, not in
        /// UpdateRelationals.
        /// </summary>
        private readonly List<RelatedParameterResize> _Resize;

        /// <summary>
        /// Holds an explicit size. The value int.MinValue, set in the private constructor, marks
        /// that the size must instead be derived from Upper, Lower, Factor and Devisor.
        /// </summary>
        private readonly RelatedParameterInt _Size;
        private readonly RelatedParameterInt _Upper;
        private readonly RelatedParameterInt _Lower;
        private readonly RelatedParameterInt _Additional;
        private readonly RelatedParameterDouble _Factor;
        private readonly RelatedParameterDouble _Devisor;

        /// <summary>
        /// Builds a dimension with Index 1 whose size is tied to the named parameter. A negative
        /// start size is clamped to 0, so the explicit size is used rather than the range formula.
        /// </summary>
        internal DynamicDataAreaDimension(string sizeRelationPara, int initialSize, string displayName) : this()
        {
            Index = 1;
            DisplayName = displayName;
            _Size.Name = sizeRelationPara;
            _Size.Value = Math.Max(initialSize, 0);
        }

        /// <summary>
        /// Reads a dimension from optional XML children: Value (the index), DisplayName,
        /// SymbolType, any number of RelatesToParameter, and fixed Upper, Lower, SizeFactor,
        /// SizeDivisor and AdditionalSize values. Missing elements keep the private constructor's
        /// defaults, and text that XmlConvert cannot parse throws.
        /// </summary>
        internal DynamicDataAreaDimension(XElement dimElement) : this()
        {
            XElement dimValue = dimElement.Element("Value");
            if (dimValue != null)
            {
                Index = XmlConvert.ToInt32(dimValue.Value);
            }

            XElement displayName = dimElement.Element("DisplayName");
            if (displayName != null)
            {
                DisplayName = displayName.Value;
            }

            XElement symbolTypeElement = dimElement.Element("SymbolType");
            if (symbolTypeElement != null)
            {
                // Only the exact text Array selects an array and any other text gives Single. With
                // no element at all, the property keeps the enum's default.
                switch (symbolTypeElement.Value)
                {
                    case "Array":
                        SymbolType = DynamicDataAreaSymbolType.Array;
                        break;
                    default:
                        SymbolType = DynamicDataAreaSymbolType.Single;
                        break;
                }
            }

            IEnumerable<XElement> paras = dimElement.Elements("RelatesToParameter");
            if (paras != null)
            {
                foreach (XElement relatedParameter in paras)
                {
                    // An element without a Relation attribute names the size parameter. Unknown
                    // relation values are skipped. A repeated relation replaces the earlier name,
                    // except Resize, which adds a new entry each time.
                    XAttribute type = relatedParameter.Attribute("Relation");
                    if (type == null)
                    {
                        _Size.Name = relatedParameter.Value;
                    }
                    else if (type.Value == "Upper")
                    {
                        _Upper.Name = relatedParameter.Value;
                    }
                    else if (type.Value == "Lower")
                    {
                        _Lower.Name = relatedParameter.Value;
                    }
                    else if (type.Value == "SizeFactor")
                    {
                        _Factor.Name = relatedParameter.Value;
                    }
                    else if (type.Value == "SizeDivisor")
                    {
                        _Devisor.Name = relatedParameter.Value;
                    }
                    else if (type.Value == "AdditionalSize")
                    {
                        _Additional.Name = relatedParameter.Value;
                    }
                    else if (type.Value == "Resize")
                    {
                        _Resize.Add(new RelatedParameterResize(relatedParameter.Value));
                    }
                }
            }

            XElement upper = dimElement.Element("Upper");
            if (upper != null)
            {
                _Upper.Value = XmlConvert.ToInt32(upper.Value);
            }

            XElement lower = dimElement.Element("Lower");
            if (lower != null)
            {
                _Lower.Value = XmlConvert.ToInt32(lower.Value);
            }

            XElement factor = dimElement.Element("SizeFactor");
            if (factor != null)
            {
                _Factor.Value = XmlConvert.ToDouble(factor.Value);
            }

            XElement devisor = dimElement.Element("SizeDivisor");
            if (devisor != null)
            {
                _Devisor.Value = XmlConvert.ToDouble(devisor.Value);
            }

            XElement additional = dimElement.Element("AdditionalSize");
            if (additional != null)
            {
                _Additional.Value = XmlConvert.ToInt32(additional.Value);
            }
        }

        private DynamicDataAreaDimension()
        {
            _Resize = new List<RelatedParameterResize>();

            _Size = new RelatedParameterInt { Value = int.MinValue };
            _Upper = new RelatedParameterInt();
            _Lower = new RelatedParameterInt();
            _Additional = new RelatedParameterInt();
            _Factor = new RelatedParameterDouble();
            _Devisor = new RelatedParameterDouble();
        }

        /// <summary>
        /// Yields lazily, so each enumeration parses the elements again and builds new dimension
        /// objects.
        /// </summary>
        public static IEnumerable<DynamicDataAreaDimension> FromXElements(IEnumerable<XElement> elements)
        {
            foreach (var item in elements)
            {
                yield return new DynamicDataAreaDimension(item);
            }
        }

        internal int Index { get; }

        internal DynamicDataAreaSymbolType SymbolType { get; }

        internal string DisplayName { get; }

        /// <summary>
        /// Built anew on each read, with Index used as the rank.
        /// </summary>
        internal DimensionInfo DimensionInfo => new DimensionInfo { Lower = Lower, Size = Size, Rank = Index };

        internal int ParameterRelatedSize
        {
            get
            {
                // Uses the explicit size unless it still holds the int.MinValue sentinel.
                // Otherwise it derives the count from the range: Upper 9, Lower 0, Factor 2 and
                // Devisor 1 give (9 - 0) * 2 / 1 + 1 = 19, and the cast to int drops any fraction.
                if (_Size != int.MinValue)
                {
                    return _Size;
                }
                else
                {
                    return (int)(((_Upper - _Lower) * _Factor / _Devisor) + 1);
                }
            }
        }

        /// <summary>
        /// Adds AdditionalSize to the derived count, so 19 + 2 gives 21, and reinterprets the sum
        /// as unsigned.
        /// </summary>
        internal uint Size => (uint)(_Additional + ParameterRelatedSize);

        internal int Lower => _Lower;

        internal bool UpdateRelationals()
        {
            bool changed = false;
            // The non-short-circuit | makes every relation run Update even after one has already
            // reported a change. The result is true when any of them changed.
            return changed | _Size.Update() | _Lower.Update() | _Upper.Update() | _Factor.Update() | _Devisor.Update() | _Additional.Update();
        }

        internal bool RegisterRelatedItem(ModuleParameter member)
        {
            bool reg = false;
            foreach (var item in Related)
            {
                // |= offers the member to every related parameter, not just the first that accepts
                // it. The result tells whether any of them did.
                reg |= item.Register(member);
            }
            return reg;
        }

        internal void UnRegisterRelatedItem(ModuleParameter member)
        {
            foreach (var item in Related)
            {
                item.Unregister(member);
            }
        }

        internal void UnRegisterAllRelatedItems()
        {
            foreach (var item in Related)
            {
                item.Clear();
            }
        }

        /// <summary>
        /// The fixed relations come first, in this order, then each resize entry.
        /// </summary>
        private IEnumerable<RelatedParameter> Related
        {
            get
            {
                yield return _Size;
                yield return _Upper;
                yield return _Lower;
                yield return _Factor;
                yield return _Devisor;
                yield return _Additional;
                foreach (var item in _Resize)
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Only relations already bound to a module parameter appear.
        /// </summary>
        internal IEnumerable<ModuleParameter> RelatedParameter
        {
            get
            {
                foreach (var item in Related)
                {
                    if (item.Parameter != null)
                        yield return item.Parameter;
                }
            }
        }

        /// <summary>
        /// Relations with no configured name are left out.
        /// </summary>
        internal IEnumerable<string> RelatedParameterNames
        {
            get
            {
                foreach (var item in Related)
                {
                    if (!string.IsNullOrEmpty(item.Name))
                        yield return item.Name;
                }
            }
        }

        /// <summary>
        /// Writes this dimension's Lower and Size into the collection, with isArray passed as 1 or
        /// 0. It replaces the item at index when one exists. Otherwise it appends at the end, which
        /// lands at index only when Size equals index.
        /// </summary>
        internal void UpdateArrayInfo(ITcArrayInfoCollection arrayInfos, int index, bool isArray)
        {
            ITcArrayInfo arrayInfo = arrayInfos.CreateItem(Lower, Size, isArray ? 1u : 0u);
            if (arrayInfos.Size <= index)
            {
                arrayInfos.AddItem(arrayInfo);
            }
            else
            {
                arrayInfos.SetItem(index, arrayInfo);
            }
        }
    }
}
