/*
 * Asks asynchronously whether internet access is available.
 */
namespace Welbetor.Utils;

using System.Threading.Tasks;

public interface INetworkStatus
{
    Task<bool> HasInternet();
}
