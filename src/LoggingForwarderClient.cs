using System;
using System.Collections.Generic;

using Evvovik.Net.Http;
using Evvovik.Web;

namespace Evvovik.LoggingForwarderService
{
    /// <summary>
    /// Client for a Logging Forwarder Service at its service client's URL; Running and Registered
    /// stay false unless the discovery that makes it sets them.
    /// </summary>
    public class LoggingForwarderClient : ILoggingForwarderClient
    {
        private readonly SingleUrlServiceClient _serviceClient;

        public bool Running { get; set; }
        public bool Registered { get; set; }
        public IEnumerable<Uri> Addresses => new[] { _serviceClient.Url };

        public LoggingForwarderClient(SingleUrlServiceClient serviceClient, IMimeTypeLookup mimeTypeLookup, string name, string apiKey)
        {
            _serviceClient = serviceClient;
        }
    }
}
