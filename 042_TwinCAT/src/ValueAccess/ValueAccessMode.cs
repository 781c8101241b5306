namespace TwinCAT.ValueAccess;

/// <summary>
/// Variable addressing mode selection
/// </summary>
public enum ValueAccessMode
{
    /// <summary>
    /// Automatic mode selection (implies AdsSymbolicByHandle for RPC method invocation)
    /// </summary>
    None = 0,

    /// <summary>
    /// ADS IndexGroup/IndexOffset mode for variable access
    /// </summary>
    IndexGroupOffset,

    /// <summary>
    /// ADS symbolic by handle mode for value access
    /// </summary>
    SymbolicByHandle,

    /// <summary>
    /// ADS IndexGroup/IndexOffset mode preferred (but might be substituted by symbolic access if configuration is insufficient for Ix/Ig access)
    /// </summary>
    IndexGroupOffsetPreferred,

    /// <summary>
    /// Value 4, since members count up from None = 0. Default aliases it, so both compare equal and
    /// ToString may show either name.
    /// </summary>
    InstancePath,

    /// <summary>
    /// Backward compatibility
    /// </summary>
    Default = InstancePath
}
