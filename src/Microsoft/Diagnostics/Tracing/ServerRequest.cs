/*
 * Holds a request's URL, Guid identifier and start time in mutable public fields, with no
 * behavior.
 */
using System;

namespace Microsoft.Diagnostics.Tracing {

    public class ServerRequest {
        public string Url;
        public Guid ID;
        public DateTime StartTime;
    }
}
