using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Configuration of a scope file input source
    /// </summary>
    public class InputSourceConfig_ScopeFile: InputSourceConfig_Base
    {
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="title"></param>
        /// <param name="cycleTime"></param>
        /// <param name="filePath"></param>
        /// <param name="svdFlags"></param>
        /// <param name="startIndex"></param>
        /// <param name="endIndex"></param>
        public InputSourceConfig_ScopeFile(string title, long cycleTime, string filePath, uint svdFlags, long startIndex, long endIndex): base(title, cycleTime)
        {
            // The configured cycle time is kept by the base class; the fields below together with
            // it form the equality target.
            this.FilePath = filePath;
            this.SvdFlags = svdFlags;
            this.StartIndex = startIndex;
            this.EndIndex = endIndex;
        }        
        /// <summary>
        /// File path of the scope file
        /// </summary>
        public string FilePath { get; private set; }
        /// <summary>
        /// Scope file flags
        /// </summary>
        public uint SvdFlags { get; private set; }
        /// <summary>
        /// Start time of the measurement
        /// </summary>
        public long StartIndex { get; private set; }
        /// <summary>
        /// End time of the measurement
        /// </summary>
        public long EndIndex { get; private set; }

        /// <summary>
        /// Compare target equality
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        protected override bool _EqualTarget(InputSourceConfig_Base config)
        {
            // Only another scope file configuration can match; any other configuration type is
            // never equal.
            if (config is InputSourceConfig_ScopeFile file)
            {
                // Title is not compared, so two sources with different titles but the same file,
                // flags, cycle time and index range count as the same target.
                return (this.FilePath == file.FilePath) &&
                       (this.SvdFlags == file.SvdFlags) &&
                       (this.CycleTime == file.CycleTime) &&
                       (this.StartIndex == file.StartIndex) &&
                       (this.EndIndex == file.EndIndex);
            }
            return false;
        }
    }
}
