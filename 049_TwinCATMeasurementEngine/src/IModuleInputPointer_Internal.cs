/*
 * Extends the public input pointer with engine-side state and steps: the current Link, auto-size
 * parameters set from a linkable source, data type checks, link activation and deactivation, and a
 * refresh path that raises LinkCallbackCalled with a list of symbol names.
 */
using System.Collections.Generic;
using TwinCAT.Measurement.Engine.Definition;
namespace TwinCAT.Measurement.Engine;


/// <summary>
/// Being internal, the writable Link property is reachable only inside this assembly.
/// </summary>
internal interface IModuleInputPointer_Internal : IModuleInputPointer, ILinkableSink
{
    bool HasAutoSizeParameter { get; }
    long DynamicDataSize { get; }
    Link Link { get; set; }
    IModuleParameter DataTypeParameter { get; }

    IEnumerable<ModuleParameter> AutoSizeParameters { get; }

    string FullPathName { get; }

    void RaiseLinkCallbackCalled(List<string> refreshSymbols);
    /// <summary>triggered when the refresh symbol will be called</summary>
    event System.EventHandler<ValueEventArgs<List<string>>>? LinkCallbackCalled;

    SingleCallback? OnLinkCallback { get; set; }

    void LinkCallbackRefresh(IDataPointerSource_Internal source, bool isLoading = false);

    bool SetAutoSizeParameter(ILinkableSource source);
    Result CheckDataType(ILinkableSource source, bool nosublink = false);

    void ActivateLink();
    void DeactivateLink();
}
