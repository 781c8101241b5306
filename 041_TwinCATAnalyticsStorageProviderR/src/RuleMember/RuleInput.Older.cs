using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.Measurement.Engine;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember;

/// <summary>
/// Pairs a symbol configuration with the engine member that delivers its values.
/// </summary>
internal class RuleInput
{
    public RuleInput(TcIoTAlySPSymbolConfiguration symbolConfiguration, IEngineMember input)
    {
        SymbolConfiguration = symbolConfiguration;
        Input               = input;
    }

    /// <summary>
    /// symbol configuration
    /// </summary>
    internal TcIoTAlySPSymbolConfiguration SymbolConfiguration { get; }
    
    /// <summary>
    /// Id of input. In the moment it is the Id of the input in the Pipleine.
    /// </summary>
    internal int ID
    {
        // The ID comes from the symbol configuration, so a null configuration throws here.
        // Timeline inputs carry the Timeline constant.
        get
        {

            return SymbolConfiguration.SymbolID;
        }
    }


    /// <summary>
    /// engine member representing the input (of the pipeline)
    /// </summary>
    internal IEngineMember Input { get; }
}
