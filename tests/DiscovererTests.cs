using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

using Evvovik.Registration;
using Evvovik.Web;

namespace Evvovik.LoggingForwarderService.Tests
{
    public class DiscovererTests
    {
        /// <summary>
        /// Equals the URL that LoggingForwarderServiceDiscovery derives from the base used in
        /// Discoverer, so an answer stored under this key is the one it fetches.
        /// </summary>
        private const string Srs = "http://127.0.0.1:5100/api/v2/registrations/LoggingForwarderService";

        private class MimeTypes : IMimeTypeLookup
        {
        }

        /// <summary>
        /// Client factory in place of the network: answers each request by its URL, keeps the URLs asked,
        /// and lets a URL with no answer refuse the connection.
        /// </summary>
        private class Network : HttpMessageHandler, IHttpClientFactory
        {
            public readonly Dictionary<string, Func<HttpResponseMessage>> Answers = new Dictionary<string, Func<HttpResponseMessage>>();
            public readonly List<string> Asked = new List<string>();

            /// <summary>
            /// Passing false keeps the handler alive when a returned client is disposed, as
            /// GetClientsFromSrsOnly does after each call, so one Network serves every request of a
            /// test.
            /// </summary>
            public HttpClient CreateClient(string name) => new HttpClient(this, false);

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var url = request.RequestUri.ToString();
                // Locked so that requests sent at once from several tasks can each record their
                // URL.
                lock (Asked)
                    Asked.Add(url);
                // A URL with no answer throws HttpRequestException, the same type a refused
                // connection gives, which the discovery code treats as unreachable.
                if (!Answers.TryGetValue(url, out var answer))
                    throw new HttpRequestException("Connection refused");
                return Task.FromResult(answer());
            }

            public void Probe(string host, int port) =>
                Answers[$"http://{host}:{port}/api/v2/logging/probe"] = () => new HttpResponseMessage(HttpStatusCode.OK);

            public void Registrations(string json) =>
                Answers[Srs] = () => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) };
        }

        private static IDiscoverer Discoverer(Network network, string scheme = "http", string ip = null, int? port = null, string apiKey = "key")
        {
            var config = new LoggingForwarderServiceDiscoveryConfiguration { ApiKey = apiKey, Scheme = scheme, Ip = ip, Port = port };
            var mimeTypes = new MimeTypes();
            var lfsDiscovery = new LoggingForwarderServiceDiscovery(NullLogger.Instance, network, new Uri("http://127.0.0.1:5100/api/v2/"), mimeTypes);
            return new RemoteSrsDiscoverer(NullLogger.Instance, network, config, lfsDiscovery, mimeTypes);
        }

        [Fact]
        public async Task ConfiguredAddressIsUsedWithoutAskingTheNetwork()
        {
            var network = new Network();

            // Both IP and port are set, and the test requires that no request is made at all.
            var client = await Discoverer(network, ip: "127.0.0.1", port: 11030).GetLoggingForwarderService();

            Assert.Equal(new Uri("http://127.0.0.1:11030/api/v2/"), client.Addresses.Single());
            Assert.Empty(network.Asked);
        }

        /// <summary>
        /// The first registration never runs; the expected address is the second when it runs and
        /// the first otherwise, and either way the client comes back registered.
        /// </summary>
        [Theory]
        [InlineData(true, "http://127.0.0.1:11022/api/v2/")]
        [InlineData(false, "http://127.0.0.1:11021/api/v2/")]
        public async Task SrsGivesARunningForwarderBeforeAMerelyRegisteredOne(bool secondRunning, string expected)
        {
            var network = new Network();
            network.Registrations("[{\"name\": \"a\", \"address\": \"http://127.0.0.1:11021/api/v2/\", \"running\": false}," +
                $"{{\"name\": \"b\", \"address\": \"http://127.0.0.1:11022/api/v2/\", \"running\": {(secondRunning ? "true" : "false")}}}]");

            // Only the IP is set, so without a port the SRS answer decides.
            var client = await Discoverer(network, ip: "127.0.0.1").GetLoggingForwarderService();

            Assert.Equal(new Uri(expected), client.Addresses.Single());
            Assert.Equal(secondRunning, client.Running);
            Assert.True(client.Registered);
        }

        [Fact]
        public async Task LocalScanFindsTheLowestAnsweringPortOnIPv4ThenIPv6()
        {
            var network = new Network();
            // The IPv6 loopback answers on a lower port than IPv4; the test expects the IPv6
            // address, and that the SRS was asked too.
            network.Probe("[::1]", 11016);
            network.Probe("127.0.0.1", 11018);

            var client = await Discoverer(network).GetLoggingForwarderService();

            Assert.Equal(new Uri("http://[::1]:11016/api/v2/"), client.Addresses.Single());
            Assert.Contains(Srs, network.Asked);
        }

        [Fact]
        public async Task NothingFoundGivesNull()
        {
            var network = new Network();
            // A 500 from the SRS yields an empty registration list, so only probes could find a
            // service.
            network.Answers[Srs] = () => new HttpResponseMessage(HttpStatusCode.InternalServerError);
            // Neither 11014 nor 11025 may count as found, since the search must still end with
            // null.
            network.Probe("127.0.0.1", 11014);
            network.Probe("127.0.0.1", 11025);

            Assert.Null(await Discoverer(network).GetLoggingForwarderService());
            // Pins the total number of requests one unsuccessful search makes, the SRS request
            // included.
            Assert.Equal(21, network.Asked.Count);

            network.Asked.Clear();
            // Even with a probe answering at 11015, a null scheme leaves the SRS as the only
            // request.
            network.Probe("127.0.0.1", 11015);

            Assert.Null(await Discoverer(network, scheme: null).GetLoggingForwarderService());
            Assert.Equal(new[] { Srs }, network.Asked);
        }

        [Fact]
        public async Task NullDiscovererGivesNull()
        {
            Assert.Null(await new NullDiscoverer().GetLoggingForwarderService());
        }

        [Fact]
        public void DiscovererRefusesMissingArguments()
        {
            var network = new Network();
            var config = new LoggingForwarderServiceDiscoveryConfiguration { ApiKey = "key" };
            var mimeTypes = new MimeTypes();
            var lfsDiscovery = new LoggingForwarderServiceDiscovery(NullLogger.Instance, network, new Uri("http://127.0.0.1:5100/api/v2/"), mimeTypes);

            // An empty API key is refused when the discoverer is built, before any request.
            Assert.Throws<ArgumentException>(() => Discoverer(network, apiKey: ""));
            // Each of the five constructor arguments is checked for null on its own.
            Assert.Throws<ArgumentNullException>(() => new RemoteSrsDiscoverer(null, network, config, lfsDiscovery, mimeTypes));
            Assert.Throws<ArgumentNullException>(() => new RemoteSrsDiscoverer(NullLogger.Instance, null, config, lfsDiscovery, mimeTypes));
            Assert.Throws<ArgumentNullException>(() => new RemoteSrsDiscoverer(NullLogger.Instance, network, null, lfsDiscovery, mimeTypes));
            Assert.Throws<ArgumentNullException>(() => new RemoteSrsDiscoverer(NullLogger.Instance, network, config, lfsDiscovery, null));
            Assert.Throws<ArgumentNullException>(() => new RemoteSrsDiscoverer(NullLogger.Instance, network, config, null, mimeTypes));
        }
    }
}
