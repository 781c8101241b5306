/*
 * Manages a pipeline's input mapping object in the runtime. SetSymbols stores the symbols, time
 * contexts and context masks, rebuilds the InputMapping payload from them and pushes it to the
 * runtime between a PreOp and a SafeOp transition. Creation goes through CreateInputMapping and
 * declares a dependency on the object named after the pipeline.
 */
using TwinCAT.Measurement.Server.Client;
using System.Linq;
using System.Collections.Generic;


namespace TwinCAT.Measurement.Engine
{
    internal class MOC_InputMapping : MeasurementObjectContent<Server.Client.InputMapping>
    {
        internal IEnumerable<Symbol> Symbols { get; private set; } = Enumerable.Empty<Symbol>();
        internal IEnumerable<uint> TimeContexts { get; private set; } = Enumerable.Empty<uint>();
        internal IEnumerable<ContextMaskId> ContextMasks { get; private set; } = Enumerable.Empty<ContextMaskId>();


        internal MOC_InputMapping(uint pipelineId, string pipelineName, InputMappingConfig config) : base(pipelineId)
        {
            PipelineName = pipelineName;
            // The title combines the pipeline name and the task in hex, e.g. pipeline "P" with
            // task 26 gives "InputMapping_P_0x1A".
            Title = $"InputMapping_{PipelineName}_0x{Task:X}";
            Config = config;
        }

        internal string PipelineName { get; private set; }
        internal InputMappingConfig Config { get; private set; }

        private protected override Server.Client.InputMapping BuildCreationPayload(Environment env)
        {
            // If either sequence is null, no payload is built; the defaults are empty sequences,
            // so only an explicit null passed in triggers this.
            if (TimeContexts == null)
                return null;

            if (Symbols == null)
                return null;


            var symbols = new PayloadCollection<Symbol>();
            symbols.AddRange(Symbols);


            // Flags come from the config, while spin count, timeout and delay are fixed values.
            var mapping = new Server.Client.InputMapping
            {
                Symbols = symbols,
                Flags = (uint)Config.Flags,
                SpinCnt = 100,
                Timeout = 1000,
                Delay = 100
            };
            // add time contexts
            foreach (var tContext in TimeContexts)
                mapping.TimeContextIds.Add(new TimeContextId(tContext));

            // add data contexts
            foreach (var contextMask in ContextMasks)
            {
                // Each context mask becomes one mapping from its data context id to its mask.
                mapping.ContextMappings.Add(new Server.Client.Payload.Kernel.ContextMapping() { DataContext = contextMask.Id, ContextMask = contextMask.Mask });
            }

            return mapping;
        }

        private protected override ObjectCreateResponse Instanciate(Environment env, ObjectState initialState)
        {
            var create = new CreateInputMappingIndication(CreationPayload)
            {
                TaskId = Task,
                Name = Title,
                ObjectState = initialState.ToClientState(),
            };
            // The runtime object is declared as depending on the object named after the pipeline.
            create.SetDependsOn(new[] { PipelineName });

            return env.RuntimeClient.CreateInputMapping(create);
        }

        
        internal void SetSymbols(
                        IEnumerable<Symbol> symbols, 
                        IEnumerable<uint> contexts,
                        IEnumerable<ContextMaskId> contextMasks, 
                        Environment env)
        {
            // An empty symbol set leaves the stored configuration and the object state untouched.
            if (symbols.Any())
            {
                // The object is taken to PreOp before its configuration is replaced and moved to
                // SafeOp afterwards. The new payload is also kept as CreationPayload.
                SetPreOp(env);
                Symbols = symbols;
                TimeContexts = contexts;
                ContextMasks = contextMasks;
                CreationPayload = BuildCreationPayload(env);
                env.RuntimeClient.SetConfig(Id, CreationPayload);
                SetSafeOp(env);
            }
        }
    }
}
