namespace TwinCAT.Ads.Server
{
}
