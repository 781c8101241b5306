namespace TwinCAT.SystemService.Services
{
    /// <summary>
    /// This file contains the documentation of the namespace.
    /// </summary>
    class NamespaceDoc 
    {
        /// <summary>
        /// This file contains the documentation of the namespace.
        /// </summary>
        public NamespaceDoc() { }
    }
}
