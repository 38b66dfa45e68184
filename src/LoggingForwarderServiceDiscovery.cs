/*
 * Fetches the SRS list of Logging Forwarder Service registrations over HTTP and turns each entry
 * into a LoggingForwarderClient. The constructor only stores its four values.
 * GetClientsFromSrsOnly builds the request URL from the SRS base and creates a client from the
 * factory on each call. It maps every JSON entry to a client marked as registered, and returns an
 * empty list when the request fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using Evvovik.LoggingForwarderService;
using Evvovik.Net.Http;
using Evvovik.Web;

namespace Evvovik.Registration
{
    /// <summary>
    /// Asks the central registration service (SRS) for the registered Logging Forwarder Services.
    /// </summary>
    public class LoggingForwarderServiceDiscovery
    {
        private readonly ILogger _logger;
        private readonly IHttpClientFactory _clientFactory;
        private readonly Uri _srsUri;
        private readonly IMimeTypeLookup _mimeTypeLookup;

        public LoggingForwarderServiceDiscovery(ILogger logger, IHttpClientFactory clientFactory, Uri srsUri, IMimeTypeLookup mimeTypeLookup)
        {
            _logger = logger;
            _clientFactory = clientFactory;
            _srsUri = srsUri;
            _mimeTypeLookup = mimeTypeLookup;
        }

        /// <summary>
        /// Returns an empty list when the SRS can't be reached or answers with a failure status.
        /// </summary>
        public async Task<IReadOnlyList<ILoggingForwarderClient>> GetClientsFromSrsOnly(string apiKey, CancellationToken cancellationToken = default(CancellationToken))
        {
            var url = new Uri(_srsUri, "registrations/LoggingForwarderService");
            try
            {
                using (var client = _clientFactory.CreateClient())
                using (var response = await client.GetAsync(url, cancellationToken))
                {
                    // A non-success status throws HttpRequestException here, which the catch below
                    // turns into the empty list.
                    response.EnsureSuccessStatusCode();
                    var registrations = await response.Content.ReadFromJsonAsync<SrsRegistration[]>(cancellationToken);
                    // Every entry is marked Registered because it came from the SRS, while Running
                    // is copied from the SRS's own answer.
                    return registrations.Select(r => new LoggingForwarderClient(
                        new SingleUrlServiceClient(_logger, _clientFactory, r.Address),
                        _mimeTypeLookup, r.Name,
                        apiKey)
                    {
                        Registered = true,
                        Running = r.Running
                    }).ToList();
                }
            }
            catch (HttpRequestException e)
            {
                _logger.LogWarning($"SRS at {url} gave no LoggingForwarderService registrations: {e.Message}");
                return new ILoggingForwarderClient[0];
            }
        }

        private class SrsRegistration
        {
            public string Name { get; set; }
            public Uri Address { get; set; }
            public bool Running { get; set; }
        }
    }
}
