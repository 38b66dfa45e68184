/*
 * Settable implementation of the discovery settings, where leaving Port null sends DiscovererBase
 * into discovery.
 */
namespace Evvovik.LoggingForwarderService
{
    public class LoggingForwarderServiceDiscoveryConfiguration : ILoggingForwarderServiceDiscoveryConfiguration
    {
        public string ApiKey { get; set; }
        public string Scheme { get; set; }
        public string Ip { get; set; }
        public int? Port { get; set; }
    }
}
