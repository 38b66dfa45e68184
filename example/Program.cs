using System;
using System.Net.Http;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using Evvovik.LoggingForwarderService;
using Evvovik.Registration;
using Evvovik.Web;

// Runs discovery as a program using the library would:
// dotnet run --project example -- --ApiKey KEY --Scheme http --Srs http://127.0.0.1:5100/api/v2/
var configuration = new ConfigurationBuilder().AddCommandLine(args).Build();
var settings = configuration.Get<LoggingForwarderServiceDiscoveryConfiguration>() ?? new LoggingForwarderServiceDiscoveryConfiguration();
var srsUri = new Uri(configuration["Srs"] ?? "http://127.0.0.1:5100/api/v2/");

var services = new ServiceCollection()
    .AddLogging(logging => logging.AddConsole().SetMinimumLevel(LogLevel.Debug).AddFilter("System.Net.Http", LogLevel.Warning))
    .AddHttpClient()
    .BuildServiceProvider();
var logger = services.GetRequiredService<ILoggerFactory>().CreateLogger("Example");
var clientFactory = services.GetRequiredService<IHttpClientFactory>();
var mimeTypes = new MimeTypeLookup();

ILoggingForwarderClient client;
try
{
    var lfsDiscovery = new LoggingForwarderServiceDiscovery(logger, clientFactory, srsUri, mimeTypes);
    IDiscoverer discoverer = new RemoteSrsDiscoverer(logger, clientFactory, settings, lfsDiscovery, mimeTypes);
    client = await discoverer.GetLoggingForwarderService();
}
catch (ArgumentException e)
{
    Console.WriteLine(e.Message);
    return 1;
}
finally
{
    // Disposing flushes the console logger, so its lines come before the result.
    services.Dispose();
}

if (client == null)
{
    Console.WriteLine("No Logging Forwarder Service found.");
    return 1;
}
Console.WriteLine($"Found: {string.Join(", ", client.Addresses)} Running: {client.Running} Registered: {client.Registered}");
return 0;

/// <summary>
/// The example's own MIME type lookup; the library only passes it on.
/// </summary>
class MimeTypeLookup : IMimeTypeLookup
{
}
