/*
 * Contract for handlers that process one raw byte payload asynchronously.
 */
using System.Threading.Tasks;

namespace TwinCAT.Analytics.StorageProvider.Services
{
    public interface IFunctionService
    {
        Task Execute(byte[] data);
    }
}
