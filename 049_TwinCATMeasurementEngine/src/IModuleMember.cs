using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace TwinCAT.Measurement.Engine;

public interface IModuleMember : ISymbolVariable, IEngineVariable, ICallbackContainer
{
    /// <summary>
    /// This variable can be used as scope variablein the workbench
    /// </summary>
    bool UseInWorkbench { get; }

    /// <summary>
    /// Tells if the variable should be shown in the generic variable property editor
    /// </summary>
    bool ShowAsProperty { get; }

    /// <summary>
    /// Variable can be connected
    /// </summary>
    bool OptionalVariable { get; }

    /// <summary>
    /// Variable is internally linked and should not be exported for code generation
    /// </summary>
    bool CodeGenOnly { get; }

    /// <summary>
    /// This variable is active in the actual situation
    /// This value know all other variable, parameter from the engine and cannot only be resolve inside this variable.
    /// So if you ask for IsVisible the engine will check if this variable ist visible because a other variable depends on this.
    /// </summary>
    bool IsVisible { get; }

    ///<summary>A list of other variable where it make sense to display them with this variable together</summary>
    IEnumerable<IModuleMember> RelatedMember { get; }

    ///<summary>A view generic method to handle all group elements</summary>
    IEnumerable<IModuleMember> GetGroupingMember();

    ///<summary>
    /// Is a variable that only has visualization relevance and cannot be used for operation
    ///</summary>
    bool IsVisualizationOnly { get; }

    /// <summary>
    /// Free-text description shown alongside the member in editors.
    /// </summary>
    string Description { get; }

    bool IsOversamplingArray { get; }

    /// <summary>
    /// This variable need a disconnect, when the data type changes.
    /// </summary>
    bool NeedDisconnect { get; }

    /// <summary>
    /// When set, this member is meant to be mapped to only one partner at a time.
    /// </summary>
    bool ExclusiveMapping { get; }

    /// <summary>
    /// Names of parameters related to this member; the count property lets callers avoid
    /// enumerating the collection.
    /// </summary>
    ReadOnlyCollection<string> ParameterRelated { get; }

    int ParameterRelatedCount { get; }

    /// <summary>
    /// With checkTwoWay set, the relation is also checked from the other member's side, not only
    /// from this one's.
    /// </summary>
    bool IsRelatedTo(IModuleMember other, bool checkTwoWay = true);

    string DetailedAnalysis { get; }

    bool IsDetailedAnalysisVariable { get; }

    /// <summary>
    /// Names of parameters whose values affect this member, for example its visibility or data
    /// type.
    /// </summary>
    ReadOnlyCollection<string> EffectedByParameter { get; }

    int EffectedByParameterCount { get; }

    /// <summary>
    /// Indicates if this member will be visible in the scope parameters
    /// </summary>
    string ParameterScopeRelated { get; }

    /// <summary>
    /// Gives a link for a full scope gui editor
    /// </summary>
    string ParameterScopeRelatedMethods { get; }

    /// <summary>
    /// These string properties carry display and linking metadata; an empty string means the
    /// feature is not used for this member.
    /// </summary>
    string AnalyticsEventtype { get; }
    string AutoAssignLinkName { get; }

    string LinkInfo { get; }

    string GalleryConnection { get; }

    string UseAsLinkVariable { get; }

    event System.EventHandler<RefreshEventArgs>? ExternalRefresh;

}
