/*
 * Holds a directory name, set once in the constructor and read back unchanged through Name.
 */
namespace TwinCAT.Obreren;

public sealed class FsoDirectoryInfo
{
    private readonly string _name;

    public string Name => _name;

    public FsoDirectoryInfo(string name)
    {
        _name = name;
    }

}
