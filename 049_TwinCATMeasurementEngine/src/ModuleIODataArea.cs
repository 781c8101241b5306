/*
 * Represents a fixed input/output data area whose members are built once in the constructor from
 * the area symbol's direct sub-symbols. The area type decides the member kind. Destination areas
 * (InputDst, OutputDst) get one ModuleInput per sub-symbol. Source areas (InputSrc, OutputSrc) get
 * outputs from ModuleOutputFactory, each announced through OnOutputAdded. Any other type leaves
 * the area empty.
 */
namespace TwinCAT.Measurement.Engine
{
    using System.Collections.Generic;
    using System.Linq;

    using Privalix.TwinCAT.TypeSystem;
    using TwinCAT.Measurement.Server.Client;

    internal class ModuleIODataArea :
        ModuleDataArea,
        IModuleIOArea
    {
        public readonly TcDataAreaType AreaType;

        internal ModuleIODataArea(InitParams init, ITcDataArea tcDataArea)
            : base(init, tcDataArea)
        {
            // The raw area type is cast to the enum here, before FillDataArea reads it.
            AreaType = (TcDataAreaType)tcDataArea.AreaType;
            FillDataArea();
        }

        public override IEnumerable<object> ValuePreview => null;

        private protected override void FillDataArea()
        {
            switch (AreaType)
            {
                default:
                    break;
                case TcDataAreaType.InputDst:
                case TcDataAreaType.OutputDst:
                    FillInputs();
                    break;
                case TcDataAreaType.InputSrc:
                case TcDataAreaType.OutputSrc:
                    FillOutputs();
                    break;
            }
        }

        /// <summary>
        /// All inputs share one InitParams object taken from SubInitParams.
        /// </summary>
        private protected virtual void FillInputs()
        {
            InitParams init = SubInitParams();
            foreach (ITcSymbol item in Symbol.SubSymbols)
            {
                ModuleInput input = new ModuleInput(init, item);
                Add(input);
            }
        }

        private protected void FillOutputs()
        {
            InitParams init = SubInitParams();
            foreach (ITcSymbol item in Symbol.SubSymbols)
            {
                // Struct-typed sub-symbols become nested struct outputs through the factory; any
                // other type becomes a plain output.
                ModuleOutput output = ModuleOutputFactory.Create(init, item);
                OnOutputAdded(output);
                Add(output);
            }
        }

        internal override void ClearAcquisitions()
        {
            // Only direct children are cleared; nested outputs inside a struct are not visited
            // here.
            foreach (ModuleOutput output in SubMember.OfType<ModuleOutput>())
            {
                output.ClearAcquisition();
            }
        }
    }
}
