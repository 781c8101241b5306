/*
 * Tests single flags of a HierarchyVisibility value: each check masks the value with one flag and
 * is true when that flag is set, whatever else is combined with it.
 */
namespace TwinCAT.Measurement.ProjectBase
{
    public static class HierarchyVisibilityExtension
    {
        public static bool IsHideInUI(this HierarchyVisibility visibility)
        {
            return (visibility & HierarchyVisibility.HideInUIHierarchy) == HierarchyVisibility.HideInUIHierarchy;
        }
        public static bool IsInlineInParentVSProperties(this HierarchyVisibility visibility)
        {
            return (visibility & HierarchyVisibility.InlineInParentVSProperties) == HierarchyVisibility.InlineInParentVSProperties;
        }
    }
}
