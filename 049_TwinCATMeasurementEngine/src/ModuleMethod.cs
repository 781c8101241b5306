/*
 * Module member that represents a callable method. Its value holds the return value, and its
 * children are the method's parameters, created from the type system. InitCallback attaches a
 * callback after checking its argument names. Call sends the current parameter values through the
 * first entry of Callbacks, if that entry is a SingleCallback. It then writes the returned value
 * to the method and writes output values to parameters marked as return parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Measurement.Engine.Definition;
using TwinCAT.Measurement.Engine.Value;

namespace TwinCAT.Measurement.Engine
{
    internal class ModuleMethod : ModuleMember, IModuleMethod
    {
        public ModuleMethod(ModuleMember.InitParams init, Privalix.TwinCAT.TypeSystem.ITcMethod method)
            : base(init, init.Env.TypeSystemHelper.CreateMethodRetSymbol(method))
        {
            UseInWorkbench = true;
            InitParameter(init, method.Parameters);
            // The return type name HRESULT is matched case-insensitively. For such methods, a
            // nonzero result is not written as the method's value.
            _isHresultMethod = String.Compare(method.RetTypeRef.TypeName, "HRESULT", true) == 0;
        }
        private bool _isHresultMethod;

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
            return "[M] " + Name;
        }

        public override string Status
        {
            get
            {
                return FormatStatus(ReadValue());
            }
        }

        public IEnumerable<Definition.IParameter> MethodParameters
        {
            get
            {
                return SubMember.OfType<Definition.IParameter>();
            }
        }
        private void InitParameter(InitParams init, Privalix.TwinCAT.TypeSystem.ITcMethodParamCollection parameters)
        {
            foreach (var item in parameters)
            {
                var parInit = new ModuleMethodParameter(init, item);

                base.Add(parInit);
            }
        }

        private SingleCallback _Callback;
        internal void InitCallback(SingleCallback callback)
        {
            _Callback = callback;

            foreach (var arg in _Callback.Arguments)
            {
                // Every argument key must name a method parameter; an unknown key throws
                // EngineException.
                if(!SubMember.OfType<ModuleMethodParameter>().Any(para => para.Name == arg.Key))
                {
                    throw new EngineException($"Initialize ModuleMethod failed. Method '{Name}' does not contain parameter '{arg.Key}'");
                }
            }
        }


        public bool Call()
        {
            bool hasResult = false;
            var execCallback = Callbacks.FirstOrDefault() as SingleCallback;
            if (execCallback != null)
            {
                // Arguments are rebuilt from scratch on each call, with one entry per parameter
                // holding its current value as text.
                execCallback.Arguments.Clear();

                // first, refresh the Arguments with their current values
                foreach (var item in SubMember.OfType<ModuleMethodParameter>())
                {
                    execCallback.Arguments.Add(item.Name, item.ReadValue().ToString());
                }

                execCallback.Call();
                foreach (var item in execCallback.Result)
                {
                    // Only a ReturnValue of type STRING is taken as the method's value and sets
                    // the result flag. For an HRESULT method, any response other than "0" is
                    // skipped, and the call then returns false.
                    if(item.Key == "ReturnValue" && item.Value.Type == "STRING")
                    {
                        if (_isHresultMethod)
                        {
                            if (item.Value?.Response?.ToString() != "0")
                            {
                                continue;
                            }
                        }
                        hasResult = true;
                        WriteValue(item.Value.Response.ToString());
                    }
                    else
                    {
                        // Any other key goes to the parameter found by name. It is written only
                        // when that parameter is marked as a return parameter and the response is
                        // not null.
                        var outPara = FindModuleMethodParameter(item.Key);
                        if (outPara != null && outPara.IsReturnParameter)
                        {
                            if (item.Value?.Response != null)
                                outPara.WriteValue(item.Value.Response.ToString());
                        }
                    }
                }

            }
            return hasResult;
        }

        private ModuleMethodParameter FindModuleMethodParameter(string parameterName)
        {
            // Takes the first parameter whose display name starts with the given key. A key that
            // is a prefix of several names resolves to the earliest of them.
            var par = SubMember.OfType<ModuleMethodParameter>().FirstOrDefault(mm => mm.DisplayName.StartsWith(parameterName));
            if (par != null)
                return par;
            return null;
        }

        protected override bool DueTryWriteValue(string data)
        {
            // Text is converted according to the resolved return type.
            byte[] value = ValueExtension.ConvertFromText(ResolvedType, data);
            WriteLocalSymbolValue(value, true);
            return true;
        }

        /// <summary>
        /// Left empty so that a value written to the method is not passed on to its parameters.
        /// </summary>
        protected override void WriteValueToSubMember()
        {
        }

        public override object ReadValue()
        {
            // read only local value
            return base.ReadValue(false);
        }

        public string ToString(bool lineFeed)
        {
            return this.ToString();
        }
    }
}
