using Logging;
using TwinCAT.IoT.Communication;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
}
