namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// How to build up the symbol collection
    /// </summary>
    public enum InstanceCollectionMode
    {
        /// <summary>
        /// Symbol instances are collected by their name
        /// </summary>
        Names,

        /// <summary>
        /// Symbol instances are collected by their relex path
        /// </summary>
        Path,

        /// <summary>
        /// Symbol instances are collected using the path hiearchy lookup
        /// </summary>
        PathHierarchy,

        /// <summary>
        /// Symbol instances are kept in the order they are added (a flat list, looked up by path)
        /// </summary>
        Ordered
    }
}
