using System.Collections.Concurrent;
using TwinCAT.Ads;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
}
