/*
 * Read-only discovery settings: an API key plus an optional scheme, IP and port.
 */
namespace Evvovik.LoggingForwarderService
{
    public interface ILoggingForwarderServiceDiscoveryConfiguration
    {
        string ApiKey { get; }
        string Scheme { get; }
        string Ip { get; }
        int? Port { get; }
    }
}
