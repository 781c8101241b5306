/*
 * Turns a module's reflection properties into engine members and collects them in _Variables. A
 * property named "Symbols" becomes the input section: a channel-count parameter, a hierarchy
 * parameter, and an input pointer array with one pointer per channel. Every other property becomes
 * a parameter, with its sub-properties as related child parameters. AddOutputs is a hook for
 * derived creators to add outputs. _Variables is never cleared, so a second CreateCustomVariables
 * call appends to the list the first one returned.
 */
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Measurement.Server.Client;
using Privalix.TwinCAT.TypeSystem;

namespace TwinCAT.Measurement.Engine
{
    internal class CustomSymbolCreator : ICustomSymbolCreator
    {
        private IReflectionProperty _InputSymbolProperty;
        private CustomParameter _NumChannelParameter;
        protected List<IEngineMember> _Variables;
        private uint _ModuleId;

        public CustomSymbolCreator(Environment env, uint moduleId)
        {
            Env = env;
            _Variables = new List<IEngineMember>();
            _ModuleId = moduleId;
        }

        public IReflectionProperty InputSymbolProperty { get { return _InputSymbolProperty; } }
        public CustomParameter NumChannelParameter { get { return _NumChannelParameter; } }
        protected Environment Env { get; private set; }
        public uint ModuleId { get { return _ModuleId; } }

        protected void Add(IEngineMember mem)
        {
            _Variables.Add(mem);
        }

        public virtual IEnumerable<IEngineMember> CreateCustomVariables(IEnumerable<IReflectionProperty> props)
        {
            foreach (var reflProp in props)
            {
                if (reflProp.Name == "Symbols")
                {
                    AddInputs(reflProp);
                }
                else
                {
                    AddParametersRecursive(reflProp);
                }
            }
            AddOutputs();
            return _Variables;
        }

        /// <summary>
        /// Walks depth first: each nested IReflectionProperty becomes a parameter registered with
        /// its parent through AddParameterRelated, and other sub-members are skipped.
        /// </summary>
        private void AddParametersRecursive(IReflectionProperty prop, ICustomParameter_Internal parentParameter = null)
        {
            //create parameter
            ICustomParameter_Internal nParameter = new CustomParameter(Env, ModuleId, prop);
            Add(nParameter);
            if (parentParameter != null)
            {
                parentParameter.AddParameterRelated(nParameter);
            }

            foreach (IEngineMember subMem in prop.SubMember)
            {
                if (subMem is IReflectionProperty subProp)
                {
                    AddParametersRecursive(subProp, nParameter);
                }
            }
        }

        protected virtual void AddInputs(IReflectionProperty prop)
        {
            _InputSymbolProperty = prop;
            //numChannels option
            _NumChannelParameter = NumChannelLoggerParameter.Create(Env, ModuleId, 2u);
            Add(_NumChannelParameter);

            //useHierarchy option
            ILoggerParameter usehiera = UseHierarchyLoggerParameter.Create(Env, ModuleId);
            Add(usehiera);

            //add array for inputs
            CustomInputPointerArray cPtrArray = new CustomInputPointerArray(Env, ModuleId, prop);
            Add(cPtrArray);
            // Each pass adds a pointer and its data type parameter to the array.
            for (uint i = 0; i < GetNumChannelValue(); i++)
            {
                foreach (var item in AddNewInputPointer(prop, prop.Name, i))
                {   
                    cPtrArray.Add(item);
                }
            }
        }

        public virtual IEnumerable<IEngineMember> AddNewInputPointer(IReflectionProperty prop, string name, uint idx)
        {
            // The index is padded to at least two digits: "Symbols" with index 3 gives "Symbols
            // 03", while 12 gives "Symbols 12".
            name = $"{name} {idx:d2}";

            List<IEngineMember> rtn = new List<IEngineMember>();
            TcReflectionProperty inputSymbol = new TcReflectionProperty(name, "Sollavel_Analytics.TcAlyDynamicDataType");
            inputSymbol.AddProperty("Usage", "Show");
            inputSymbol.AddProperty("Category", "Input");
            inputSymbol.AddProperty("DisplayName", name);

            LoggerInputPointer cPtr = new LoggerInputPointer(Env, ModuleId, inputSymbol, idx);
            rtn.Add(cPtr);

            // The hidden parameter for "Symbols 03" is named "DatatypeParameter_Symbols 03", is
            // related back to the pointer by name, and defaults to LREAL; it is both attached to
            // the pointer and returned.
            var paraDatatype = CreateDatatypeParameter(name);
            cPtr.AddParameter(paraDatatype);
            rtn.Add(paraDatatype);

            return rtn;
        }

        /// <summary>
        /// Builds a visible uint "numChannels" parameter flagged NeedDisconnect, with an initial
        /// value of "2".
        /// </summary>
        protected CustomParameter CreateNumChannelsPara()
        {
            ReflectionProperty numChannelsProp = new ReflectionProperty("numChannels", typeof(uint).FullName);
            numChannelsProp.AddProperty("Usage", "Show");
            numChannelsProp.AddProperty("Category", "AddRemove");
            numChannelsProp.AddProperty("DisplayName", "Num Channels");
            numChannelsProp.AddProperty("Description", "Adds or removes input channels.");
            numChannelsProp.AddProperty("NeedDisconnect", "true");
            CustomParameter numChannels = new CustomParameter(Env, ModuleId, numChannelsProp);

            numChannels.WriteValue("2");
            return numChannels;
        }

        protected ILoggerParameter CreateDatatypeParameter(string name)
        {
            ReflectionProperty dataTypeProp = new ReflectionProperty("DatatypeParameter_" + name, typeof(string).FullName);
            dataTypeProp.AddProperty("Usage", "Hide");
            dataTypeProp.AddProperty("Category", "DataType");
            dataTypeProp.AddProperty("Related", name);
            dataTypeProp.AddProperty("WBC_DefaultValue", "LREAL");

            return new LoggerParameter(Env, ModuleId, dataTypeProp);
        }

        /// <summary>
        /// Reads the first preview value of the channel-count parameter and returns 1 when there is
        /// none; this requires AddInputs to have run, since NumChannelParameter is null before
        /// that.
        /// </summary>
        public long GetNumChannelValue()
        {
            var value = NumChannelParameter.ValuePreview.FirstOrDefault();
            if (value == null)
            {
                return 1;
            }
            return System.Convert.ToInt64(value);
        }

        protected virtual void AddOutputs()
        {}

        /// <summary>
        /// Registers one ADS symbol for the output, using its name, type GUID, Pid, properties and
        /// comment under the given port and id.
        /// </summary>
        public virtual void GenerateSymbolic(ITcAdsSymbolInfoGen symGen, int port, uint id, ICustomOutput output)
        {
            symGen.AddNewSymbol(output.SymbolName, output.TypeGuid, port, id, output.Pid, output.ReflectionProperty.ToTcPropertyCollection(), output.Comment);
        }
    }
}
