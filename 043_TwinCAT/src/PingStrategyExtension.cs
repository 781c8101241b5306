/*
 * Sorts a PingStrategy into ADS-based or UDP-based groups; a value in neither group makes both
 * methods return false.
 */
namespace TwinCAT;

public static class PingStrategyExtension
{
    public static bool IsAds(this PingStrategy strategy)
    {
        return strategy is PingStrategy.AdsPortState or PingStrategy.AdsDeviceInfo;
    }

    public static bool IsUDP(this PingStrategy strategy)
    {
        return strategy is PingStrategy.DNS or PingStrategy.ICMP or PingStrategy.ICMP_DNS_Neighborhood;
    }
}
