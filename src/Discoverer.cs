using System;
using System.Linq;
using Microsoft.Extensions.Logging;
using Evvovik.Discovery.Configuration;
using Evvovik.Discovery.DTO;
using Evvovik.Net;
using Evvovik.Registration;

namespace Evvovik.LoggingForwarderService
{
    /// <summary>
    /// Resolves a LoggingForwarderService from an explicit ip and port if both are given, otherwise
    /// by network discovery first and local port probing second.
    /// </summary>
    public class Discoverer
	{
        /// <summary>
        /// First localhost port probed; with PORT_TRY_COUNT 10 the probe covers 11015 through
        /// 11024.
        /// </summary>
        const int LOGGING_FORWARDER_SERVICE_START_PORT = 11015;

        const int PORT_TRY_COUNT = 10;

        public LoggingForwarderService GetLoggingForwarderService(string configuredIp, string configuredPort, string apiKey)
        {
            // Both ip and port must be non-empty to skip discovery; one missing value means
            // discovery is used.
            if (string.IsNullOrEmpty(configuredIp) || string.IsNullOrEmpty(configuredPort))
            {
                return DiscoverLoggingForwarderService(new EmptyDummyLogger(), apiKey);
            }

            return GetConfiguredLoggingForwarderService(configuredIp, configuredPort, new EmptyDummyLogger(), apiKey);
        }

        LoggingForwarderService GetConfiguredLoggingForwarderService(string configuredIp, string configuredPort, ILogger logger, string apiKey)
        {
            logger.LogDebug($"Creating configured LoggingForwarderService for ip {configuredIp} and port {configuredPort}.");
            // The base URI ends in a slash, so relative paths resolved against it stay under
            // api/v2/.
            return new LoggingForwarderService(new Uri($"http://{configuredIp}:{configuredPort}/api/v2/"), "Logger", apiKey);
        }

        LoggingForwarderService DiscoverLoggingForwarderService(ILogger logger, string apiKey)
        {
            logger = logger ?? new EmptyDummyLogger();

            // Local probing runs only when network discovery yields null, i.e. no service was
            // found.
            return GetRemoteDiscoveredLoggingForwarderService(logger, apiKey) ?? GetLocalDiscoveredLoggingForwarderService(logger, apiKey);
        }

        LoggingForwarderService GetLocalDiscoveredLoggingForwarderService(ILogger logger, string apiKey)
        {
            var start = LOGGING_FORWARDER_SERVICE_START_PORT;
            // End is exclusive: 11015 + 10 = 11025, so the loop stops after 11024.
            var end = start + PORT_TRY_COUNT;

            using (var client = new System.Net.Http.HttpClient())
            {
                for (var port = start; port < end; port++)
                {
                    logger.LogDebug($"Probing localhost for existing LoggingForwarderService on port: {port}.");
                    if (ProbePortForLoggingForwarderService(client, port))
                    {
                        // The first port that answers successfully wins; later ports are not
                        // probed.
                        return GetConfiguredLoggingForwarderService("127.0.0.1", port.ToString(), logger, apiKey);
                    }
                }
            }

            return null;
        }

        bool ProbePortForLoggingForwarderService(System.Net.Http.HttpClient client, int port)
        {
            try
            {
                var uri = new Uri($"http://127.0.0.1:{port}/api/v2/logging/probe");
                // Blocks on the request; a refused connection or timeout throws and is caught
                // below.
                var response = client.GetAsync(uri).Result;
                return response.IsSuccessStatusCode;
            }
            catch
            {
                // Any failure counts as no service on this port, so probing continues with the
                // next one.
                return false;
            }
        }

        LoggingForwarderService GetRemoteDiscoveredLoggingForwarderService(ILogger logger, string apiKey)
        {
            logger.LogDebug("Trying network discovery for LoggingForwarderService.");

            // Discovery uses this fixed endpoint with a one-second setting in TimeSpan form.
            var discoveryConfiguration = new InMemoryDiscoveryConfiguration(
                new System.Net.IPEndPoint(System.Net.IPAddress.Parse("239.0.0.222"), 2222), TimeSpan.FromSeconds(1)
                );

            var subnet = new Subnet();
            var client = new LoggingForwarderServiceClient(new ServiceConsumer(logger ?? new EmptyDummyLogger(), subnet, discoveryConfiguration));

            // Blocks until discovery finishes; an empty result gives null, which triggers the
            // local fallback.
            return client.GetLoggingForwarderServices(apiKey).Result.FirstOrDefault();
        }
    }
}
