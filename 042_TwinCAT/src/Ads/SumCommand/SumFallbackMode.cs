/*
 * Defines three fallback modes with explicit values zero through two.
 */
namespace TwinCAT.Ads.SumCommand;

public enum SumFallbackMode
{
    All = 0,
    Sum = 1,
    Discrete = 2,
}
