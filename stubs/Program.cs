// Stand-ins for the two servers that the library talks to and that can't be had here. They
// listen on 127.0.0.1 only:
//   lfs PORT           a Logging Forwarder Service stand-in: GET /api/v2/logging/probe answers 200.
//   srs PORT ADDRESS.. a central registration service (SRS) stand-in: GET
//                      /api/v2/registrations/LoggingForwarderService lists the addresses, each
//                      probed at <address>logging/probe when asked to tell whether it is running.
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

if (args.Length < 2 || (args[0] != "lfs" && args[0] != "srs"))
{
    Console.WriteLine("usage: lfs PORT | srs PORT ADDRESS...");
    return 2;
}

var app = WebApplication.Create();
app.Urls.Add($"http://127.0.0.1:{args[1]}");

if (args[0] == "lfs")
{
    app.MapGet("/api/v2/logging/probe", () => Results.Ok());
}
else
{
    var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
    app.MapGet("/api/v2/registrations/LoggingForwarderService", () => Task.WhenAll(args.Skip(2).Select(async (address, i) =>
        new { name = $"LFS {i + 1}", address, running = await IsRunning(http, address) })));
}

app.Run();
return 0;

static async Task<bool> IsRunning(HttpClient http, string address)
{
    try
    {
        using (var response = await http.GetAsync(new Uri(new Uri(address), "logging/probe")))
            return response.IsSuccessStatusCode;
    }
    catch (Exception)
    {
        return false;
    }
}
