/*
 * Keeps a list of linked module parameter inputs, each holding a value to write. Adding a link
 * subscribes to the input's ValueChanged event, and every change rebuilds the config's value list
 * from all links and pushes it to the MOC through UpdateValues. Removing a link drops that
 * subscription only when the base removal succeeds.
 */
using System;
using System.Linq;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>   A set module parameter action. </summary>
    ///
    /// <seealso cref="TwinCAT.Measurement.Engine.LinkableTriggerAction{TwinCAT.Measurement.Engine.MOC_SetModuleParameter, TwinCAT.Measurement.Engine.Input_SetModuleParameter}"/>
    /// <seealso cref="TwinCAT.Measurement.Engine.ISetModuleParameter"/>

    internal class SetModuleParameter : LinkableTriggerAction<MOC_SetModuleParameter, Input_SetModuleParameter>, ISetModuleParameter
    {
        #region Constructor

        public SetModuleParameter(Environment env, SetModuleParameterConfig config) : base(env, config) { }

        #endregion



        #region Properties
        public SetModuleParameterConfig Config => (SetModuleParameterConfig)base.Config;
        #endregion


        #region Methods
        internal Input_SetModuleParameter AddSourceLink(ModuleParameter source)
        {
            return AddSourceLinkInt(source);
        }
        internal override bool RemoveSourceLink(Input_SetModuleParameter remove)
        {

            if (base.RemoveSourceLink(remove))
            {
                // Unsubscribing stops a removed input from still triggering refreshes of the value
                // list.
                remove.ValueChanged -= Input_ValueChanged;
                return true;
            }
            return false;
        }


        #endregion

        #region Moc
        private protected override MOC_SetModuleParameter CreateMOC()
        {
            return new MOC_SetModuleParameter(Config);
        }

        protected override void RefreshSourceLinks()
        {
            // A new collection replaces the old one, so the list mirrors the current links
            // exactly: with two links it holds two values, in link order.
            Config.Values = new PayloadCollection<ModuleParameterValue>();

            foreach (var link in SourceLinks.SubMember)
            {
                ModuleParameterValue v = new ModuleParameterValue()
                {
                    Oid = link.Parameter.Oid,
                    Pid = link.Parameter.Pid,
                    Value = link.Value
                };
                Config.Values.Add(v);
            }
            // The MOC gets the full rebuilt set, not just the changed value.
            MOC.UpdateValues(Env, Config.Values);
        }

        protected override Input_SetModuleParameter AddSourceLinkInt(ILinkableSource source)
        {

            // Linking the same source twice returns the existing input, which avoids a second
            // event subscription.
            Input_SetModuleParameter input = SourceLinks.SubMember.FirstOrDefault(x => x.Source == source);
            if (input == null)
            {
                // A source that is not a ModuleParameter creates nothing, and null is returned.
                if(source is ModuleParameter parameter)
                {
                    input = new Input_SetModuleParameter(parameter);
                    input.ValueChanged += this.Input_ValueChanged;
                    SourceLinks.Add(input);
                }
                
            }
            return input;
        }

        public ISetModuleParameterInput AddLink(IModuleParameter parameter)
        {
            // The cast throws InvalidCastException when the parameter is not a ModuleParameter.
            return AddSourceLink((ModuleParameter)parameter);
        }

        private void Input_ValueChanged(object sender, EventArgs e)
        {
            // A change to any one input rebuilds and resends the whole value list.
            RefreshSourceLinks();
        }

        #endregion



    }
}
