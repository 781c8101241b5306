/*
 * Adds a dimension and returns the same collection, so calls can be chained.
 */
namespace TwinCAT.TypeSystem
{
    public static class IDimensionCollectionExtension
    {
        public static IDimensionCollection AddDimension(this IDimensionCollection coll, IDimension dim)
        {
            coll.Add(dim);
            return coll;
        }
    }
}
