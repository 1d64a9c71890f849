// Stand-in for TraceEvent's ETW session (Microsoft.Diagnostics.Tracing.Session.TraceEventSession),
// compiled into YC on builds off Windows only, where ETW does not exist. It reads the same
// Microsoft-Windows-DotNETRuntime events over EventPipe instead: DiagnosticsClient opens an EventPipe
// session on the target with the providers enabled here, and Source is TraceEvent's
// EventPipeEventSource over that session's stream. Only the members GCMonitor calls are here.
using System;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Diagnostics.NETCore.Client;

namespace Microsoft.Diagnostics.Tracing.Session
{
    public class TraceEventSession : IDisposable
    {
        private readonly List<EventPipeProvider> providers = new List<EventPipeProvider>();
        private EventPipeSession pipeSession;
        private PipeSource source;

        public TraceEventSession(string sessionName, TraceEventSessionOptions options)
        {
        }

        /// <summary>
        /// Root is the counterpart here of a Windows Administrator.
        /// </summary>
        public static bool? IsElevated()
        {
            return geteuid() == 0;
        }

        /// <summary>
        /// An EventPipe session ends with its process, so none is ever left over from an earlier run.
        /// </summary>
        public static TraceEventSession GetActiveSession(string sessionName)
        {
            return null;
        }

        public bool EnableProvider(string providerName, TraceEventLevel providerLevel, ulong matchAnyKeywords)
        {
            providers.Add(new EventPipeProvider(providerName, (EventLevel)providerLevel, (long)matchAnyKeywords));
            return true;
        }

        /// <summary>
        /// Opens the EventPipe session on first use. ETW sees every process, EventPipe is opened on
        /// one: the target on YC's own command line, YC.exe -gc &lt;pid&gt; ...
        /// </summary>
        public EventPipeEventSource Source
        {
            get
            {
                if (source == null)
                {
                    int pid = int.Parse(Environment.GetCommandLineArgs()[2]);
                    pipeSession = new DiagnosticsClient(pid).StartEventPipeSession(providers, false);
                    source = new PipeSource(pipeSession.EventStream);
                }
                return source;
            }
        }

        /// <summary>
        /// The runtime then ends the stream, so Source.Process() returns normally.
        /// </summary>
        public void Stop()
        {
            if (pipeSession != null)
                pipeSession.Stop();
        }

        /// <summary>
        /// Waits for Source.Process() to read the stream to its end first, so that closing the
        /// stream cannot make it throw.
        /// </summary>
        public void Dispose()
        {
            if (source == null)
                return;
            source.Ended.Wait(TimeSpan.FromSeconds(10));
            source.Dispose();
            pipeSession.Dispose();
        }

        [DllImport("libc")]
        private static extern uint geteuid();

        /// <summary>
        /// Marks when Process() has returned; EventPipeEventSource raises no Completed event.
        /// </summary>
        private class PipeSource : EventPipeEventSource
        {
            public readonly ManualResetEventSlim Ended = new ManualResetEventSlim(false);

            public PipeSource(Stream stream) : base(stream)
            {
            }

            public override bool Process()
            {
                try
                {
                    return base.Process();
                }
                finally
                {
                    Ended.Set();
                }
            }
        }
    }
}
