namespace TwinCAT.SystemService
{
    /// <summary>
    /// A program that a system service is asked to start: a display name, the program path, its
    /// arguments and its working directory.
    /// </summary>
    public class StartProcessCommandInfo
    {
        public StartProcessCommandInfo(string name, string program, string arguments, string directory)
        {
            Name = name ?? string.Empty;
            Program = program ?? string.Empty;
            Arguments = arguments ?? string.Empty;
            Directory = directory ?? string.Empty;
        }

        public string Name { get; }

        public string Program { get; }

        public string Arguments { get; }

        public string Directory { get; }
    }
}
