/*
 * Common contract for finding a logging forwarder client; a null result means none was found.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Evvovik.LoggingForwarderService
{
    public interface IDiscoverer
    {
        Task<ILoggingForwarderClient> GetLoggingForwarderService(CancellationToken cancellationToken = default(CancellationToken));
    }
}
