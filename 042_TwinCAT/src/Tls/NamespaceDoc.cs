namespace TwinCAT.Tls
{
    /// <summary>
    /// Class NamespaceDoc.
    /// </summary>
    internal class NamespaceDoc
    {
    }
}
