/*
 * Input pointer of a logger module. It is enabled when created, records its channel index and gets
 * a pid built from that index.
 */
namespace TwinCAT.Measurement.Engine;
internal class LoggerInputPointer : CustomInputPointer, ILoggerInputPointer
{
    private const uint CUSTOM_INPUT_POINTER_ID_HIGH_WORD = 0x00000204;

    public LoggerInputPointer(Environment env, uint moduleId, IReflectionProperty prop, uint idx) : base(env, moduleId, prop, GetPid(idx))
    {
        this.Enabled = true;
        if (idx >= 0)
        {
            DynamicIndex = [idx];
        }
    }

    /// <summary>
    /// The channel index becomes the low word under a fixed high word: index 3 gives (0x0204
    /// &lt;&lt; 16) | 3 = 0x02040003. An index above 65535 throws before the base constructor runs.
    /// </summary>
    private static uint GetPid(uint i)
    {
        if (i > 0xffff)
            throw new ArgumentOutOfRangeException(nameof(i), "Channel index must be between 0 and 65535.");

        uint lowWord = (i & 0xffff);

        return ((CUSTOM_INPUT_POINTER_ID_HIGH_WORD << 16) | lowWord);
    }
}
