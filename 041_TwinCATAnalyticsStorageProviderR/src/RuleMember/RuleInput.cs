/*
 * Pairs a rule input's symbol configuration with the engine input that delivers its data.
 * MeasurementRule finds rule inputs by the symbol ID.
 */
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;
using TwinCAT.Measurement.Engine;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember;

internal class RuleInput
{
    #region private
    private TcIoTAlySPSymbolConfiguration _SymbolConfig;  // Datatype 
    private IInput _Input;
    #endregion

    #region public
    /// <summary>
    /// Read from SymbolConfig on every access, so a null configuration makes reading ID throw.
    /// </summary>
    public int ID => SymbolConfig.SymbolID;
    public TcIoTAlySPSymbolConfiguration SymbolConfig 
    {
        get => _SymbolConfig;
        set
        {
            if (_SymbolConfig != value)
            {
                _SymbolConfig = value;
            }
        }
    }
    public IInput Input
    {
        get => _Input;
        set
        {
            if (_Input != value)
            {
                _Input = value;
            }
        }
    }
    #endregion


    public RuleInput(TcIoTAlySPSymbolConfiguration name, IInput input)
    {
        SymbolConfig = name;
        Input = input;
    }
}
