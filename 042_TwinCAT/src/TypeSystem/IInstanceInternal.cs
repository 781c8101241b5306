using System.ComponentModel;

namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// Implementors of this interface can set the instance names internally
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public interface IInstanceInternal {

        /// <summary>
        /// Replaces the instance name from within the type system only.
        /// </summary>
        void SetInstanceName(string instanceName);
    }
}
