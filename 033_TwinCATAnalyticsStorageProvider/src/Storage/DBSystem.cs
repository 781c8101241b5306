using Logging;
using TwinCAT.IoT.Communication;
using TwinCAT.IoT.Communication.PayLoad;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
}
