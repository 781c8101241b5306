/*
 * Joins the public module contract with sampling, link-source container, control and disposal
 * roles, and adds task identity and link activation.
 */
using System;
namespace TwinCAT.Measurement.Engine
{
    internal interface IModule_Internal : IModule, ISamplingPromoter, ILinkableSourceContainer, IControlEngineObject, IDisposable
    {
        /// <summary>
        /// The new declaration hides the inherited SamplingContext so access through this interface
        /// is unambiguous and settable.
        /// </summary>
        new SamplingContext SamplingContext { get; set; }

        uint TaskId { get; }

        void ActivateLinks();
        void DeactivateLinks();
        void ClearOutVariableLinks();
    }
}
