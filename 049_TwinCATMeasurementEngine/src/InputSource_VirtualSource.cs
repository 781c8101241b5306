/*
 * Turns a virtual source configuration into an input source whose runtime content object carries
 * that configuration. On Start, the symbols of the attached external inputs are pushed into the
 * content object, which rebuilds its handler configuration with them. Removing a virtual input
 * disposes it before the base removal runs.
 */
using System;
using System.Buffers;
using System.Linq;
using TwinCAT.Measurement.Server.Client;
using TwinCAT.TypeSystem;

namespace TwinCAT.Measurement.Engine
{
    internal class InputSource_VirtualSource : InputSource_Base<InputSourceConfig_VirtualSource>
    {
        internal InputSource_VirtualSource(Environment env, InputSourceConfig_VirtualSource config) : base(env, config)
        {
            if (string.IsNullOrEmpty(this.Name))
            {
                this.Name = $"InputSource_VirtualSource_{this.Config.CycleTime}_{this.Config.StartTime})";
            }
        }

        /// <summary>
        /// Instanciate the underlying measurement object content object
        /// </summary>
        /// <returns></returns>
        private protected override MeasurementObjectContent CreateMOC()
        {
            // The content object starts with an empty symbol list; Start fills it from the inputs.
            return new MOC_InputSource_VirtualSource(this.Config.VirtualSourceFlags, this.Config.TimeSourceOid,
                                                     this.Config.TimeSourceType, this.Config.SamplesPerBuffer,
                                                     this.Config.StartTime, this.Config.CycleTime);
        }

        /// <summary>
        /// Create a new input object, adding it to the input source
        /// </summary>
        /// <param name="inputConfig"></param>
        /// <returns></returns>
        private protected override Input_ExternalSource DueCreateInput(InputConfiguration_Base inputConfig)
        {
            return new Input_VirtualSource(this.Env, inputConfig, this);
        }

        /// <summary>
        /// Start the input source
        /// </summary>
        /// <returns></returns>
        public override bool Start()
        {
            // A running source is dropped back to SafeOp first, so the symbol update below is
            // applied outside Op.
            if (this.State == ObjectState.Op)
            {
                this.ResetSafeOp();
            }
            if (this.MOC is MOC_InputSource_VirtualSource moc)
            {
                if (this.Inputs != null)
                {
                    // With no external inputs, SetSymbols is skipped and the symbols set earlier
                    // stay in the content object.
                    if (this.Inputs.Any(a => a is Input_ExternalSource))
                    {
                        // SetSymbols ignores an empty sequence, so the stored symbols are replaced
                        // only when at least one input yields a symbol.
                        moc.SetSymbols(
                            this.Inputs.Cast<Input_ExternalSource>().Select(a => a.Symbol),
                            this.Env);
                        // The source is set to SafeOp only after its symbols have been pushed.
                        this.SetSafeOp();
                    }
                }
            }
            return base.Start();
        }

        /// <summary>
        /// Remove an input from the framework
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public override bool RemoveInput(IExternalInput input)
        {
            if (input is Input_VirtualSource virtualInput)
            {
                // The virtual input is disposed before the base class removes it from this source.
                virtualInput.Dispose();
            }
            return base.RemoveInput(input);
        }
    }
}
