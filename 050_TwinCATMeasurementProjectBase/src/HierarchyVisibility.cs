using System;

namespace TwinCAT.Measurement.ProjectBase
{
    /// <summary>
    /// How a member appears in the project hierarchy; the flags can be combined.
    /// </summary>
    [Flags]
    public enum HierarchyVisibility
    {
        None = 0,
        /// <summary>The member is not shown in the UI hierarchy.</summary>
        HideInUIHierarchy = 1,
        /// <summary>The member's properties are shown inline in the properties of its parent.</summary>
        InlineInParentVSProperties = 2,
    }
}
