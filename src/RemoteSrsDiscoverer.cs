/*
 * Supplies the remote step of DiscovererBase by asking a LoggingForwarderServiceDiscovery for the
 * clients known to the SRS and picking one of them. The base class's configured and localhost
 * paths stay unchanged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using Evvovik.Net.Http;
using Evvovik.Registration;
using Evvovik.Web;

using System.Linq;

namespace Evvovik.LoggingForwarderService
{
    public class RemoteSrsDiscoverer : DiscovererBase
    {
        private readonly LoggingForwarderServiceDiscovery _lfsDiscovery;

        public RemoteSrsDiscoverer(ILogger logger, IHttpClientFactory clientFactory, ILoggingForwarderServiceDiscoveryConfiguration config, LoggingForwarderServiceDiscovery lfsDiscovery, IMimeTypeLookup mimeTypeLookup)
            : base(logger, clientFactory, config, mimeTypeLookup)
        {
            // The base constructor runs first, so its argument checks throw before lfsDiscovery is
            // checked.
            if (lfsDiscovery == null)
                throw new ArgumentNullException(nameof(lfsDiscovery));

            _lfsDiscovery = lfsDiscovery;
        }

        protected override async Task<ILoggingForwarderClient> GetRemoteDiscoveredLoggingForwarderService(string apiKey, CancellationToken cancellationToken)
        {
            Logger.LogDebug("Trying network discovery for LoggingForwarderService.");
            var clients = await _lfsDiscovery.GetClientsFromSrsOnly(apiKey, cancellationToken: cancellationToken);
            // A client flagged Running is preferred over one that is only Registered. An empty
            // list, or one where no client has either flag, gives null, which lets the base class
            // fall back to local probing.
            var client = clients.FirstOrDefault(s => s.Running) ?? clients.FirstOrDefault(s => s.Registered);
            if (client != null)
                Logger.LogInformation("LoggingForwarderService found via network discovery at {@Addresses}", client.Addresses);
            else
                Logger.LogInformation("LoggingForwarderService via network discovery not found");
            return client;
        }
    }
}
