using System;
using System.Collections.Generic;

namespace Evvovik.LoggingForwarderService
{
    /// <summary>
    /// Client for one Logging Forwarder Service, as a discoverer found it.
    /// </summary>
    public interface ILoggingForwarderClient
    {
        bool Running { get; }
        bool Registered { get; }
        IEnumerable<Uri> Addresses { get; }
    }
}
