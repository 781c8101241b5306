// Stand-in for the maker's type-system library (not served): called members only, written from the callers.
namespace Privalix.TwinCAT.TypeSystem
{
    /// <summary>
    /// Prepares the loading of the type system from a folder. This stand-in is one managed assembly,
    /// referenced directly, so there is nothing to locate.
    /// </summary>
    public static class ResolveTypeSystemHelper
    {
        public static void Initialize(string path) { }
    }
}
