using System;

using Microsoft.Extensions.Logging;

namespace Evvovik.Net.Http
{
    /// <summary>
    /// Service client bound to one base URL.
    /// </summary>
    public class SingleUrlServiceClient
    {
        public Uri Url { get; }

        public SingleUrlServiceClient(ILogger logger, IHttpClientFactory clientFactory, Uri url)
        {
            Url = url;
        }
    }
}
