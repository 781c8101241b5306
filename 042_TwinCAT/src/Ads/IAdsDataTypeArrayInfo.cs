namespace TwinCAT.Ads;

/// <summary>
/// Defines a arrary info interface.
/// </summary>
public interface IAdsDataTypeArrayInfo
{
    /// <summary>
    /// Lower limit of the bounds
    /// </summary>
    int LowerBound { get; }

    /// <summary>
    /// Number of elements in the bounds.
    /// </summary>
    int Elements { get; }
}
