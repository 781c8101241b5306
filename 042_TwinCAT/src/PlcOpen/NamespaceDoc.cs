namespace TwinCAT.PlcOpen
{
    /// <summary>
    /// Summary documentation for TwinCAT.PlcOpen namespace.
    /// </summary>
    /// <remarks>
    /// Content of PlcOpen date/time objects.
    /// </remarks>
    class NamespaceDoc
    {
        /// <summary>
        /// Only carries the namespace documentation. It has no state or behaviour.
        /// </summary>
        public NamespaceDoc() { }
    }
}
