/*
 * Adds a logger module's outputs. The diagnosis and statistics properties each become outputs in
 * their own data area, laid out back to back from offset 0.
 */
namespace TwinCAT.Measurement.Engine;
internal class LoggerSymbolsCreator : CustomSymbolCreator
{
    public LoggerSymbolsCreator(Environment env, uint moduleId) : base(env, moduleId)
    {
    }

    protected override void AddOutputs()
    {
        // create diagnosis props
        var diagProps = ServerClientReflector.Instance.GetReflectionProperties<LoggerDiagnosis>();
        // Diagnosis and statistics use separate data area numbers, and each area starts at offset
        // 0.
        AddOutputs(diagProps, 0x10);

        var statProps = ServerClientReflector.Instance.GetReflectionProperties<LoggerStatistics>();
        AddOutputs(statProps, 0x11);
    }

    private void AddOutputs(IEnumerable<IReflectionProperty> props, uint adiNo)
    {
        uint offsetBase = 0;
        foreach (var p in props)
        {
            var output = new LoggerOutput(Env, ModuleId, p)
            {
                Pid = IndexOffsetHelper.TcDataAreaPidCreateWithOffset(adiNo, offsetBase, false)
            };
            this.Add(output);

            // Offsets grow by each output's byte size: sizes 4, 8 and 2 give offsets 0, 4 and 12.
            offsetBase += (uint)output.ByteSize;
        }
    }
}
