namespace TwinCAT.SystemService.IO
{
    internal static class StandardDirectoryExtension
    {
        /// <summary>
        /// The folder name of a standard directory: its name, e.g. "TargetDir" for <see cref="StandardDirectory.TargetDir"/>.
        /// </summary>
        public static string GetFolderName(StandardDirectory directory) => directory.ToString();
    }
}
