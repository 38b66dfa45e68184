/*
 * Discoverer that never finds a service: it returns an already completed task whose result is
 * null.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Evvovik.LoggingForwarderService
{
    public class NullDiscoverer : IDiscoverer
    {
        public Task<ILoggingForwarderClient> GetLoggingForwarderService(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult(default(ILoggingForwarderClient));
        }
    }
}
