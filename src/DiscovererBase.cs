/*
 * Finds a logging forwarder client in one of three ways. A fully configured scheme, IP and port
 * are used directly. Otherwise the subclass's remote discovery is asked first, and if that finds
 * nothing and a scheme is set, localhost is probed over a fixed run of ports, with each port's
 * probe sending a GET to the IPv4 and then the IPv6 loopback. Every address that is found ends up
 * in the same configured-client builder.
 */
using System;
using System.Linq;
using System.Net;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using Evvovik.Net.Http;
using Evvovik.Registration;
using Evvovik.Web;

namespace Evvovik.LoggingForwarderService
{
    public abstract class DiscovererBase : IDiscoverer
    {
        private readonly ILoggingForwarderServiceDiscoveryConfiguration _config;
        private readonly IMimeTypeLookup _mimeTypeLookup;
        /// <summary>
        /// Local probing covers this port up to, but not including, this port plus _PORT_TRY_COUNT,
        /// so ports 11015 to 11024.
        /// </summary>
        private const int _LOGGING_FORWARDER_SERVICE_START_PORT = 11015;
        private const int _PORT_TRY_COUNT = 10;

        protected abstract Task<ILoggingForwarderClient> GetRemoteDiscoveredLoggingForwarderService(string apiKey, CancellationToken cancellationToken);

        protected ILogger Logger { get; }
        protected IHttpClientFactory ClientFactory { get; }

        /// <summary>
        /// Throws ArgumentNullException for any null dependency and ArgumentException when the
        /// configuration's ApiKey is null or empty, so later calls can pass ApiKey on without
        /// checking it.
        /// </summary>
        protected DiscovererBase(ILogger logger, IHttpClientFactory clientFactory, ILoggingForwarderServiceDiscoveryConfiguration config, IMimeTypeLookup mimeTypeLookup)
        {
            _config = config;
            _mimeTypeLookup = mimeTypeLookup;

            if (logger == null)
                throw new ArgumentNullException(nameof(logger));

            if (clientFactory == null)
                throw new ArgumentNullException(nameof(clientFactory));

            if (config == null)
                throw new ArgumentNullException(nameof(config));

            if (mimeTypeLookup == null)
                throw new ArgumentNullException(nameof(mimeTypeLookup));

            if (string.IsNullOrEmpty(config.ApiKey))
                throw new ArgumentException("Api key cannot be null or empty.", nameof(config));

            Logger = logger;
            ClientFactory = clientFactory;
        }

        public async Task<ILoggingForwarderClient> GetLoggingForwarderService(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Ip, Port and Scheme must all be set to skip discovery. For example, with Ip and Port
            // set but Scheme blank, remote discovery still runs, and if it finds nothing the
            // result is null without local probing, because probing needs a scheme.
            if(string.IsNullOrEmpty(_config.Ip) || _config.Port == null || string.IsNullOrWhiteSpace(_config.Scheme))
            {
                var client = await GetRemoteDiscoveredLoggingForwarderService(_config.ApiKey, cancellationToken);
                if (client != null)
                    return client;
                if (!string.IsNullOrWhiteSpace(_config.Scheme))
                    return await GetLocalDiscoveredLoggingForwarderService(_config.Scheme, _config.ApiKey, cancellationToken);
                return null;
            }
            else
            {
                // Builds the client without any network call, so an unreachable configured address
                // is not detected here.
                return GetConfiguredLoggingForwarderService(_config.Scheme, _config.Ip, _config.Port.Value, _config.ApiKey);
            }
        }

        private ILoggingForwarderClient GetConfiguredLoggingForwarderService(string scheme, string configuredIp, int configuredPort, string apiKey)
        {
            Logger.LogDebug($"Creating configured LoggingForwarderService for ip {configuredIp} and port {configuredPort}.");
            // The host and port, whether configured or found by a probe, become the client's base
            // URI with the path /api/v2/.
            var uriBuilder = new UriBuilder(scheme, configuredIp, configuredPort, "/api/v2/");
            return new LoggingForwarderClient(
                new SingleUrlServiceClient(Logger, ClientFactory, uriBuilder.Uri),
                _mimeTypeLookup, "Confiugred LFS",
                apiKey);
        }

        private async Task<ILoggingForwarderClient> GetLocalDiscoveredLoggingForwarderService(string scheme, string apiKey, CancellationToken cancellationToken)
        {
            var startPort = _LOGGING_FORWARDER_SERVICE_START_PORT;
            var maxPort = startPort + _PORT_TRY_COUNT;

            var clientList = new List<Task<ILoggingForwarderClient>>();

            Logger.LogDebug($"Probing localhost for existing LoggingForwarderService on ports: {startPort} - {maxPort}.");

            // Every probe is started before any is awaited, so the ports are checked concurrently.
            for (var probePort = startPort; probePort < maxPort; probePort++)
            {
                clientList.Add(ProbePort(scheme, probePort, apiKey, cancellationToken));
            }
            // WhenAll keeps the input order, so FirstOrDefault picks the lowest port that
            // answered. A cancellation that a probe rethrows surfaces here.
            var clients = await Task.WhenAll(clientList);
            var client = clients.FirstOrDefault(s => s != null);

            if (client == null)
                Logger.LogInformation("Local instance of Logging Forwarder Service not found.");

            return client;
        }

        private async Task<ILoggingForwarderClient> ProbePort(string scheme, int port, string apiKey, CancellationToken cancellationToken)
        {
            // A non-null address means a loopback answered this port with a success status. Null
            // covers no answer, a failure status or a swallowed error.
            var ip = await ProbePortForLoggingForwarderService(scheme, port, cancellationToken);
            if (ip != null)
            {
                Logger.LogInformation($"Local instance of Logging Forwarder Service found at 127.0.0.1:{port}");
                return GetConfiguredLoggingForwarderService(scheme, ip.ToString(), port, apiKey);
            }
            return null;
        }

        private async Task<IPAddress> ProbePortForLoggingForwarderService(string scheme, int port, CancellationToken cancellationToken)
        {
            try
            {
                // The HttpClient is disposed after both loopback attempts.
                using (var client = ClientFactory.CreateClient())
                {
                    // IPv4 loopback is tried first; IPv6 is tried when IPv4 gave a non-success
                    // status or did not answer.
                    var urlBuilder = new UriBuilder(scheme, IPAddress.Loopback.ToString(), port, "/api/v2/logging/probe");

                    // Only HttpRequestException falls through to the IPv6 attempt. Other
                    // exceptions from the IPv4 request, such as an OperationCanceledException from
                    // a timeout, go to the outer handlers and skip IPv6.
                    try
                    {
                        using (var response = await client.GetAsync(urlBuilder.Uri, cancellationToken))
                            if (response.IsSuccessStatusCode)
                                return IPAddress.Loopback;
                    }
                    catch (HttpRequestException)
                    {
                        // nothing answers on IPv4
                    }

                    // Only the host changes; the scheme, port and probe path are reused from the
                    // IPv4 attempt.
                    urlBuilder.Host = IPAddress.IPv6Loopback.ToString();

                    using (var response = await client.GetAsync(urlBuilder.Uri, cancellationToken))
                        if (response.IsSuccessStatusCode)
                            return IPAddress.IPv6Loopback;
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Cancellation is rethrown only when it came from the caller's token. Other
                // cancellations, such as client timeouts, fall to the general catch and yield
                // null.
                throw;
            }
            catch
            {
                // probing may fail; the caller's cancellation is passed on above
            }
            // Reached after non-success responses or a swallowed exception.
            return null;
        }
    }
}
