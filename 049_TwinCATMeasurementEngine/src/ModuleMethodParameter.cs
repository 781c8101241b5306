/*
 * Parameter of a module method that holds its value only locally. The constructor seeds the value
 * from the parameter's default text, and RestoreValue sets it from saved text. Both parse with
 * en-US culture and leave the value unchanged when the text does not convert. A WBC_ReturnType
 * property equal to "true", in any letter case, marks the parameter as a return parameter, which
 * receives output after a method call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TwinCAT.Measurement.Engine.Definition;
using TwinCAT.Measurement.Engine.Value;

namespace TwinCAT.Measurement.Engine
{
    internal class ModuleMethodParameter : ModuleMember, IParameter
    {
        private bool _IsReturnParameter;
        internal ModuleMethodParameter(ModuleMember.InitParams init, Privalix.TwinCAT.TypeSystem.ITcMethodParam param)
            : base(init, init.Env.TypeSystemHelper.CreateMethodParamSymbol(param))
        {
            UseInWorkbench = true;
            // Default text is parsed with en-US formatting, so the decimal separator is read as
            // '.' regardless of the machine's culture.
            if (ValueExtension.TryConvertFromText(ResolvedType.Guid, param.Default.Data, out byte[] InitValue, new CultureInfo("en-US")))
                WriteLocalSymbolValue(InitValue, false);
            
        }


        public bool IsReturnParameter => _IsReturnParameter;

        private protected override void AddProperty(string name, string value)
        {
            base.AddProperty(name, value);

            if (name == "WBC_ReturnType")
                _IsReturnParameter = String.Compare(value, "true", true) == 0;

        }

        public override LinkMode LinkType
        {
            get
            {
                return LinkMode.None;
            }
        }

        public override IEnumerable<object> ValuePreview
        {
            get
            {
                return null;
            }
        }

        public override string ToString()
        {
            return "[MP] " + Name;
        }

        public override string Status
        {
            get
            {
                return FormatStatus(ReadValue());
            }
        }

        internal bool RestoreValue(string data)
        {
            if (ValueExtension.TryConvertFromText(ResolvedType.Guid, data, out byte[] InitValue, new CultureInfo("en-US")))
            {
                WriteLocalSymbolValue(InitValue, false);
                return true;
            }
            return false;
        }

        protected override bool DueTryWriteValue(string data)
        {
            // Unlike the constructor and RestoreValue, this path uses ConvertFromText with no
            // culture argument and passes true to WriteLocalSymbolValue.
            byte[] value = ValueExtension.ConvertFromText(ResolvedType, data);
            WriteLocalSymbolValue(value, true);
            return true;
        }

        public override object ReadValue()
        {
            // read only local value
            return base.ReadValue(false);
        }
    }
}
