namespace TwinCAT.Measurement.Engine;

public interface IModuleOutput : IDataPointerSource, IModuleMember, IDataAreaElement, IOutputDynamicData
{
    /// <summary>
    /// Returns the intelligent link related output is one exists
    /// Link related output can only be owned by non oversampling outputs
    /// </summary>
    IModuleOutput? LinkRelatedOutput { get; }

    /// <summary>
    /// Indicates whether the engine's acquisition currently delivers valid data for this output.
    /// </summary>
    bool IsEngineAcquisitionValid { get; }

    OversamplingMode OversamplingMode { get; }
}
