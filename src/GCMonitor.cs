/*
 * Captures the garbage-collection events of one target process through an ETW session, groups them
 * into GC cycles keyed by the GC count, and appends each finished cycle as one JSON line to an
 * output file. StartCapture parses the arguments, opens the file and starts a foreground writer
 * thread that drains a bounded queue, arms a timer that later calls ShutdownGCExport, and then
 * blocks in StartGCMonitor while the session delivers events. The event handlers build cycles in
 * activeCycles under activeCyclesLock, attach related events to them, and enqueue a cycle once a
 * GCHeapStats event arrives shortly after that cycle's stop. In continuous mode (duration -1) the
 * writer thread rotates the file into a numbered copy after the host date moves past the file's
 * creation date.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using static Microsoft.Diagnostics.Tracing.Parsers.ClrTraceEventParser;

using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;
using System.IO;
using Microsoft.Diagnostics.Tracing.Etlx;
using Microsoft.Diagnostics.Tracing.Parsers.Clr;
using System.Linq;
using System.Threading;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Collections.Immutable;
using static System.Runtime.CompilerServices.RuntimeHelpers;
using Newtonsoft.Json.Linq;
using System.Configuration.Assemblies;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

class GCMonitor
{
    /// <summary>
    /// Guards the three writer fields so that WriteCycleToJsonInternal and FinishJsonOutput never
    /// use a writer while the other is closing it.
    /// </summary>
    private static readonly object jsonLock = new object();
    private static List<GCCycle> gcCycles = new List<GCCycle>();
    /// <summary>
    /// Cycles opened by GCStart and keyed by GC count; a cycle stays here until a GCHeapStats event
    /// closes it, and every read or write of the dictionary in this class happens under
    /// activeCyclesLock.
    /// </summary>
    private static Dictionary<int, GCCycle> activeCycles = new Dictionary<int, GCCycle>();
    private static readonly object lockObj = new object();
    private static readonly object activeCyclesLock = new object();
    private static readonly object gcCyclesLock = new object();
    /// <summary>
    /// Set by SuspendEEStart and consumed by the next SuspendEEStop to compute the pause length,
    /// then reset to null.
    /// </summary>
    private static DateTime? pauseStartTime = null;
   
    static Dictionary<string, object> snapshot = new Dictionary<string, object>();

    /// <summary>
    /// Created by StartJsonOutput and set back to null by FinishJsonOutput; a null jsonWriter is
    /// the signal that output is closed. Cycle lines go through streamWriter directly, and
    /// jsonWriter is only flushed.
    /// </summary>
    static JsonTextWriter jsonWriter;
    static StreamWriter streamWriter;
    static FileStream fileStream;

    /// <summary>
    /// Static so that the timer shutdown and the Ctrl+C handler can stop the session that
    /// StartGCMonitor created; it stays null if that method returns before creating it.
    /// </summary>
    static TraceEventSession session;
    /// <summary>
    /// Base name without extension, such as gc_output_1234, used by GetNextRotatedLogFile to name
    /// the rotated copies.
    /// </summary>
    static string jsonLogFile;
    private static readonly object jsonObj = new object();
    /// <summary>
    /// Set before the queue is completed so that WriteCycleToJson stops queuing; the catch in
    /// WriteCycleToJson covers an Add that races past this check after completion.
    /// </summary>
    private static volatile bool jsonWritingClosed = false;
    /// <summary>
    /// Add blocks the producing event thread once 1000 cycles are waiting, until the writer thread
    /// takes one.
    /// </summary>
    private static BlockingCollection<GCCycle> gcCycleQueue = new BlockingCollection<GCCycle>(boundedCapacity: 1000); // adjust capacity as needed

    static DateTime currentLogDay = DateTime.Today;

    /// <summary>
    /// Set to -1 only by StartCapture; it turns on rotation in the writer thread and makes
    /// StartGCMonitor complete the queue itself when not elevated.
    /// </summary>
    static int mode = 0; // -1 means continuous capture with rotation
    ~GCMonitor() { }

    /// <summary>
    /// Both arguments arrive as strings and are parsed here; an invalid pid or duration is logged
    /// and the method returns before anything is opened.
    /// </summary>
    public static void StartCapture(string pid, string filePath, string duration = "30")
    {
        if (!int.TryParse(pid, out int targetPid))
        {
            Console.WriteLine($"Invalid PID: {pid}");
            Logger.Log($"Invalid PID: {pid}");
            return;
        }

        if (!int.TryParse(duration, out int captureDuration))
        {
            Console.WriteLine($"Invalid duration: {duration}");
            Logger.Log($"Invalid duration: {duration}");
            return;
        }

        if (captureDuration == -1)
        {
            mode = -1;
        }

        Logger.Log("GC duration " + duration + " seconds");
        Logger.Log("Start GC Capturing");
        // Duration -1 never cancels, so capture runs until Ctrl+C. A duration of 0 cancels at
        // once. Any other negative value makes CancelAfter throw, before the output file and the
        // foreground writer thread are started.
        var cts = new CancellationTokenSource();
        if (captureDuration != -1)
        {
            cts.CancelAfter(TimeSpan.FromSeconds(captureDuration));  // Timeout for monitoring
        }

        // Kept without the .json extension; the rotation code adds its own suffix and extension.
        jsonLogFile = "gc_output_" + targetPid;      
        // The output file is created before the writer thread starts, so the thread always finds a
        // writer to use.
        StartJsonOutput(Path.Combine(filePath, "gc_output_" + targetPid + ".json"));
        StartJsonWriterThread();

        // A pool thread waits for the token and then runs the shutdown; that stops the session,
        // which makes the blocking Process call inside StartGCMonitor return. With duration -1 the
        // token is never cancelled, so this wait never ends.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            cts.Token.WaitHandle.WaitOne();
            Logger.Log("GC Capturing finished..");
            Logger.Log("Stopping session and writing JSON...");
            ShutdownGCExport();
        });
        
        PrintSystemInformation();
        Logger.Log($"Monitoring GC events for PID {targetPid}... Please wait.");

        // This call blocks in session.Source.Process until ShutdownGCExport stops the session. If
        // the process is not elevated it returns at once, and the foreground writer thread then
        // keeps the process alive until the timer completes the queue (at once for -1).
        StartGCMonitor(targetPid, filePath); // Pass PID to the monitoring function

    }

    /// <summary>
    /// The steps run in a fixed order: stop the session so no more events arrive, block further
    /// queuing, complete the queue, wait for the writer to drain what is left, and only then close
    /// the file. If session was never created, Stop throws, and the catch logs it so the rest still
    /// runs.
    /// </summary>
    static void ShutdownGCExport()
    {
        Logger.Log("Stopping GC session and exporting JSON...");
        try
        {
            session.Stop();
            session.Dispose();
        }
        catch (Exception ex)
        {
            Logger.Log($"Error stopping session: {ex}");
        }
        jsonWritingClosed = true;
        gcCycleQueue.CompleteAdding();   // Signal no more items
        // Join returns once the consuming loop sees the completed, empty queue, so every cycle
        // queued before CompleteAdding is written before the file closes.
        writerThread.Join();             // Wait for the writer thread to finish
        FinishJsonOutput();

        Logger.Log("JSON written and file closed.");
    }

    static void PrintSystemInformation()
    {
       
        Logger.Log("OS Description:       " + RuntimeInformation.OSDescription);
        Logger.Log("OS Architecture:      " + RuntimeInformation.OSArchitecture);
        Logger.Log("Process Architecture: " + RuntimeInformation.ProcessArchitecture);
        Logger.Log("Framework Description:" + RuntimeInformation.FrameworkDescription);
        Logger.Log("Machine Name:         " + Environment.MachineName);
        Logger.Log("OS Version:           " + Environment.OSVersion);
        Logger.Log("Is 64-bit OS:         " + Environment.Is64BitOperatingSystem);
        Logger.Log("Is 64-bit Process:    " + Environment.Is64BitProcess);
        Logger.Log("CLR Version:          " + Environment.Version);
        Logger.Log("Current Directory:    " + Environment.CurrentDirectory);
        Logger.Log("Base Directory:       " + AppDomain.CurrentDomain.BaseDirectory);
        
    }

    /// <summary>
    /// Registered in StartGCMonitor after the session exists. Setting e.Cancel keeps the runtime
    /// from ending the process at once, so the session can be stopped and removed first;
    /// Environment.Exit then ends the process without completing the queue or calling
    /// FinishJsonOutput, so cycles still queued at that moment may not reach the file.
    /// </summary>
    static void OnCancelKeyPress(object sender, ConsoleCancelEventArgs e)
    {
        Logger.Log("Stopping session...");
        e.Cancel = true;
        if (session != null)
        {
            session.Stop();
            session.Dispose();
            Logger.Log("GC session removed...");
            Console.WriteLine("GC session removed..");
            Logger.Log("Finished Capturing GC data.");
        }

       
        Environment.Exit(0);
    }

    /// <summary>
    /// FileMode.Create truncates an existing file with the same name. The share flags let other
    /// processes read, write or delete the file while it is open. The file starts with a one-line
    /// metadata object, and each cycle is written after it as its own line.
    /// </summary>
    static void StartJsonOutput(string outputPath)
    {
        fileStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
        streamWriter = new StreamWriter(fileStream);
        jsonWriter = new JsonTextWriter(streamWriter) { Formatting=Newtonsoft.Json.Formatting.Indented };
        var meta = new
        {
            Type = ".Net"
        };
        string metaJson = JsonConvert.SerializeObject(meta);

        streamWriter.WriteLine(metaJson); // Write the metadata to the JSON file
        streamWriter.Flush(); // Ensure the metadata is written immediately
        jsonWriter.Flush();
    }

    private static Thread writerThread;

    /// <summary>
    /// The thread is foreground, so the process keeps running until the consuming loop ends, which
    /// happens only after CompleteAdding has been called and the queue is empty. An exception ends
    /// the loop and is logged, and nothing restarts the thread.
    /// </summary>
    static void StartJsonWriterThread()
    {
        writerThread = new Thread(() =>
        {
            try
            {
                foreach (var cycle in gcCycleQueue.GetConsumingEnumerable())
                {
                    WriteCycleToJsonInternal(cycle);
                    // In continuous mode the date check runs after every written cycle, so
                    // rotation happens at the first cycle written after the day changes.
                    if (mode==-1)
                    {
                        RotateIfNeeded();
                    }
                   
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"Error in JSON writer thread: {ex}");
            }
        })
        {
            IsBackground = false
        };
        writerThread.Start();
    }


    /// <summary>
    /// JsonConvert.SerializeObject produces one unindented line per cycle, which keeps the file
    /// newline-delimited. The flush after each line means a reader sees whole cycles as they are
    /// written. Returns silently once FinishJsonOutput has nulled the writer.
    /// </summary>
    static void WriteCycleToJsonInternal(GCCycle cycle)
    {
        lock (jsonLock)
        {
            if (jsonWriter == null) return;
            var json = JsonConvert.SerializeObject(cycle);
            
            streamWriter.WriteLine(json); // newline-delimited JSON
            streamWriter.Flush();
        }
    }
    /// <summary>
    /// Runs on the event-processing thread and only queues the cycle; the writer thread does the
    /// disk work.
    /// </summary>
    static void WriteCycleToJson(GCCycle cycle)
    {
        if (jsonWritingClosed) return;
        try
        {
            gcCycleQueue.Add(cycle); // Non-blocking if space available
        }
        catch (InvalidOperationException)
        {
            // Collection was completed, ignore
        }
    }

    /// <summary>
    /// The null check makes a second call do nothing. The fields are nulled under the same lock
    /// that WriteCycleToJsonInternal takes, so a late write sees the closed state.
    /// </summary>
    static void FinishJsonOutput()
    {
        lock (jsonLock)
        {
            if (jsonWriter != null)
            {
                jsonWriter.Flush();
                jsonWriter.Close();
                streamWriter.Close();
                fileStream.Close();

                jsonWriter = null;
                streamWriter = null;
                fileStream = null;

            }
        }

    }


    /// <summary>
    /// Needs elevation to create an ETW session; without it the method returns and no events are
    /// captured. When it succeeds it does not return until the session stops.
    /// </summary>
    static void StartGCMonitor(int targetPid, string filePath)
    {

        
        if (TraceEventSession.IsElevated() != true)
        {
            Console.WriteLine("You must run this as Administrator.");
            Logger.Log("You must run this as Administrator.");
            // With duration -1 no timer completes the queue, so it is completed here and the
            // writer thread ends.
            if (mode == -1) gcCycleQueue.CompleteAdding();
            return;
        }

        //create a session
        var sessionName = "GCMonitorSession";
        
            try
            {
                // The session name is fixed, so a session left over from an earlier run with the
                // same name is stopped before a new one is created.
                var existing = TraceEventSession.GetActiveSession(sessionName);
                if (existing != null)
                {
                    existing.Stop();
                    Logger.Log("Existing GC session removed..");
                }
            }
            catch { } // Ignore errors if session doesn't exist
        
        session = new TraceEventSession(sessionName, TraceEventSessionOptions.Create);
        // Enables the CLR runtime provider at verbose level with the keyword mask given here; the
        // handlers below only see the events this mask lets through.
        session.EnableProvider(ClrTraceEventParser.ProviderName, TraceEventLevel.Verbose, 0x01001603);
        Console.CancelKeyPress += OnCancelKeyPress;
        // Each GCStart opens a cycle keyed by its GC count; a start that repeats a count replaces
        // the earlier cycle. The start event is then passed to AddEventToActiveCycle, whose count
        // match attaches it to the cycle just stored.
        session.Source.Clr.GCStart += data =>
        {
            if (data.ProcessID != targetPid) return; // Only monitor the target PID
            var gcCycle = new GCCycle
            {
                Count = data.Count,
                Generation = data.Depth,
                Reason = GetString(data.Reason),
                Type = GetString(data.Type),
                StartTime = data.TimeStamp.ToString("o"),
                Events = new List<GCEventBase>()
            };

            lock (activeCyclesLock)
            {
                activeCycles[data.Count] = gcCycle;
            }

            AddEventToActiveCycle(data, new GCStartEvent
            {
                EventName = data.EventName,
                EventType = "GCStart",
                Generation = gcCycle.Generation,
                Reason = gcCycle.Reason,
                Type = gcCycle.Type,
                Timestamp = gcCycle.StartTime
               
            });
        };

        // A stop for a count with no open cycle is ignored. The stop's timestamp becomes the
        // cycle's StopTime, which the GCHeapStats handler later uses to decide when to close the
        // cycle.
        session.Source.Clr.GCStop += data =>
        {
            if (data.ProcessID != targetPid) return; // Only monitor the target PID
            int countValue = data.Count;

            lock (activeCyclesLock)
            {
                if (activeCycles.TryGetValue(countValue, out var gcCycle))
                {

                    gcCycle.Events.Add(new GCStopEvent
                    {
                        EventType = "GCStop",
                        EventName = data.EventName,
                        Timestamp = data.TimeStamp.ToString("o"),
                        Count = countValue,
                        ClrInstanceID = data.ClrInstanceID,
                        PauseDurationMSec = 0

                    });
                    gcCycle.StopTime = data.TimeStamp.ToString("o");
                    // The cycle's pause length is set here only when the stop payload carries a
                    // field with that name; otherwise it keeps whatever value it had.
                    if (data.PayloadNames.Contains("PauseDurationMSec"))
                        gcCycle.PauseDurationMSec = (double)data.PayloadByName("PauseDurationMSec");
                }
            }
        };

        // Heap statistics are attached first, by time, so they can end up in the cycle that the
        // scan below then closes.
        session.Source.Clr.GCHeapStats += data =>
        {
            if (data.ProcessID != targetPid) return; // Only monitor the target PID
            AddEventToActiveCycle(data, new GCHeapStatsEvent
            {
                 EventType = "GCHeapStats",
                 EventName = data.EventName,
                 Gen0Size = (ulong)data.GenerationSize0,
                 Gen1Size = (ulong)data.GenerationSize1,
                 Gen2Size = (ulong)data.GenerationSize2,
                 LOHSize = (ulong)data.GenerationSize3,
                 TotalPromotedSize0 = (ulong)data.TotalPromotedSize0,
                TotalPromotedSize1 = (ulong)data.TotalPromotedSize1,
                TotalPromotedSize2 = (ulong)data.TotalPromotedSize2,
                Timestamp = data.TimeStamp.ToString("o")
            });

            // Finalizing cycle heuristic:
            
                GCCycle closedCycle = null;
                lock (activeCyclesLock)
                {
                    // Closes the first cycle in dictionary order whose stop lies at or before the
                    // heap event and less than 200 ms before it. With a stop at 10:00:00.100, a
                    // heap event at .250 is 150 ms later and closes the cycle; one at .350 is 250
                    // ms later and leaves it open.
                    foreach (var kv in activeCycles)
                    {
                        var candidate = kv.Value;
                        var heapTime = data.TimeStamp;

                        // If the candidate has a stop time and is within 200ms（heuristics）
                        if (!string.IsNullOrEmpty(candidate.StopTime) &&
                            DateTime.TryParse(candidate.StopTime, out var candidateStopTime) &&
                            heapTime >= candidateStopTime &&
                            (heapTime - candidateStopTime).TotalMilliseconds < 200) // heuristics
                        {
                            closedCycle = candidate;
                            break;
                        }
                    }

                    if (closedCycle != null)
                    {
                        // Remove from active cycles and queue it for JSON output
                        lock (gcCyclesLock)
                        {
                        }
                        // The cycle is queued while activeCyclesLock is still held, so if 1000
                        // cycles are already waiting, Add blocks here and every other handler
                        // waits on the lock too.
                        WriteCycleToJson(closedCycle);
                        // After removal, a late event with this count no longer finds the cycle by
                        // count and can only attach to another cycle by time.
                        activeCycles.Remove(closedCycle.Count);
                    }
                }             
            
        };

        // The allocation kind is mapped from the text of its enum value, so "small" gives 0,
        // "large" gives 1 and anything else gives -1. The 64-bit amount is kept only for large
        // allocations and is 0 otherwise.
        session.Source.Clr.GCAllocationTick += data =>
        {
            if (data.ProcessID != targetPid) return; // Only monitor the target PID
            var allocationTickEv = new GCAllocationTickEvent
            {
                EventType = "GCAllocationTick",
                EventName = data.EventName,
                Address = data.Address,
                AllocationAmount = data.AllocationAmount,
                 AllocationKind = data.AllocationKind.ToString().ToLowerInvariant() switch
                 {
                     //0= small object and 1 = LOH, -1 = other 
                     "0" or "small" => 0,
                     "1" or "large" => 1,
                     _ => -1
                 },
                ClrInstanceID = data.ClrInstanceID,
                AllocationAmount64 = data.AllocationKind == GCAllocationKind.Large ? (ulong)data.AllocationAmount64 : 0,
                 TypeID = data.TypeID,
                 TypeName = data.TypeName,
                 HeapIndex = data.HeapIndex,
                Timestamp = data.TimeStamp.ToString("o")

            };
            AddEventToActiveCycle(data, allocationTickEv);
        };
        // Receives every CLR event from the session and picks out several GC events by name; names
        // that match no branch, including those handled above, fall through and are ignored. Any
        // exception while reading a payload is caught and logged, so that event is dropped and
        // processing goes on.
        session.Source.Clr.All += data =>
        {
            if (data.ProcessID != targetPid) return; // Only monitor the target PID
            string eventName = data.EventName;

            try
            {               

                if (eventName == "GC/MarkWithType")
                {
                    var markWithTypeEv = new GCMarkWithTypeEvent
                    {
                        EventType = "GCMarkWithType",
                        EventName = eventName,
                        HeapIndex = GetInt(data.PayloadByName("HeapNum")),
                        Type = GetInt(data.PayloadByName("Type")),
                        Timestamp = data.TimeStamp.ToString("o")
                    };
                    AddEventToActiveCycle(data, markWithTypeEv);
                }
                else if (eventName == "GC/GlobalHeapHistory")
                {
                    var globalHeapHistoryEv = new GCGlobalHeapHistoryEvent
                    {
                        EventType = "GCGlobalHeapHistory",
                        EventName = eventName,
                        FinalYoungestDesired = GetInt(data.PayloadByName("FinalYoungestDesired")),
                        NumHeaps = GetInt(data.PayloadByName("NumHeaps")),
                        CondemnedGeneration = GetULong(data.PayloadByName("CondemnedGeneration")),
                        Gen0MaxSize = GetULong(data.PayloadByName("Gen0MaxSize")),
                        Gen1MaxSize = GetULong(data.PayloadByName("Gen1MaxSize")),
                        Gen2MaxSize = GetULong(data.PayloadByName("Gen2MaxSize")),
                        Timestamp = data.TimeStamp.ToString("o")
                    };
                    AddEventToActiveCycle(data, globalHeapHistoryEv);
                }
                else if(eventName == "GC/PerHeapHistory")
                {
                    // Allocated is the sum of the four generation sizes; sizes of 100, 200, 300
                    // and 400 give 1000.
                    var perHeapHistory = new GCPerHeapHistoryEvent
                    {
                        EventType = "GCPerHeapHistory",
                        EventName = eventName,                                                
                        HeapIndex = GetInt(data.PayloadByName("HeapIndex")),
                        Gen0Size = GetULong(data.PayloadByName("GenerationSize0")),
                        Gen1Size = GetULong(data.PayloadByName("GenerationSize1")),
                        Gen2Size = GetULong(data.PayloadByName("GenerationSize2")),
                        LOHSize = GetULong(data.PayloadByName("GenerationSize3")),
                        Allocated = GetULong(data.PayloadByName("GenerationSize0")) + GetULong(data.PayloadByName("GenerationSize1"))
                                    + GetULong(data.PayloadByName("GenerationSize2")) + GetULong(data.PayloadByName("GenerationSize3")),
                        SurvivalRate = GetULong(data.PayloadByName("SurvivalRate")),
                        ClrInstanceID = GetInt(data.PayloadByName("ClrInstanceID")),
                        FreeListAllocated = GetInt(data.PayloadByName("FreeListAllocated")),
                        FreeListRejected = GetInt(data.PayloadByName("FreeListRejected")),
                        EndOfSegAllocated = GetInt(data.PayloadByName("EndOfSegAllocated")),
                        CondemnedAllocated = GetInt(data.PayloadByName("CondemnedAllocated")),
                        PinnedAllocated = GetInt(data.PayloadByName("PinnedAllocated")),
                        PinnedAllocatedAdvance = GetInt(data.PayloadByName("PinnedAllocatedAdvance")),
                        RunningFreeListEfficiency = GetInt(data.PayloadByName("RunningFreeListEfficiency")),
                        CondemnReasons0 = GetInt(data.PayloadByName("CondemnReasons0")),
                        CondemnReasons1 = GetInt(data.PayloadByName("CondemnReasons1")),
                        CompactMechanisms = ToStringSafe(data.PayloadByName("CompactMechanisms")), // or numeric if needed
                        ExpandMechanisms = ToStringSafe(data.PayloadByName("ExpandMechanisms")),
                        ConcurrentCompactMechanisms = ToStringSafe(data.PayloadByName("ConcurrentCompactMechanisms")),
                        Count = GetULong(data.PayloadByName("Count")),
                        ExtraGen0Commit = GetULong(data.PayloadByName("MemoryPressure")),
                        Timestamp = data.TimeStamp.ToString("o"),
                    };
                    AddEventToActiveCycle(data, perHeapHistory);                    
                }              
               
                else if (eventName == "GC/SuspendEEStart")
                {
                    // Saved so that the matching SuspendEEStop can compute how long execution was
                    // suspended.
                    pauseStartTime = data.TimeStamp;
                    var gSuspendEEStartEv = new GCSuspendEEStartEvent
                    {
                        EventType = "GCSuspendEEStart",
                        EventName = eventName,
                        Timestamp = data.TimeStamp.ToString("o"),
                        Reason = ToStringSafe(data.PayloadByName("Reason")), // You can map Reason enum if needed
                        Count = GetInt(data.PayloadByName("Count")),
                        ClrInstanceID = GetInt(data.PayloadByName("ClrInstanceID"))
                    };
                    AddEventToActiveCycle(data, gSuspendEEStartEv);
                }
                else if ((eventName == "GC/SuspendEEStop"))
                {
                    // Both operands are DateTime values, one of them nullable, so duration is null
                    // when no SuspendEEStart came first; reading Value then throws, and the outer
                    // catch logs it and drops the event.
                    var duration = data.TimeStamp - pauseStartTime;
                    var evData = new GCEventData
                    {
                        EventName = "GC/SuspendEEStop",
                        EventType = eventName,
                        PauseDurationMSec = duration.Value.TotalMilliseconds,
                        Timestamp = data.TimeStamp.ToString("o")
                    };
                    pauseStartTime = null;
                    AddEventToActiveCycle(data, evData);

                }
                else if(eventName == "GC/RestartEEStart")
                {
                        var gcRestartEvStart = new GCRestartEEStartEvent
                        {
                            EventType = "GCRestartEEStart",
                            EventName = eventName,
                            Timestamp = data.TimeStamp.ToString("o"),
                            ClrInstanceID = GetInt(data.PayloadByName("ClrInstanceID"))
                        };
                        AddEventToActiveCycle(data, gcRestartEvStart);
                }
                else if (eventName == "GC/RestartEEStop")
                {
                    var gcRestartEvStop= new GCRestartEEStopEvent
                    {
                        EventType = "GCRestartEEStop",
                        EventName = eventName,
                        Timestamp = data.TimeStamp.ToString("o"),                        
                        ClrInstanceID= GetInt(data.PayloadByName("ClrInstanceID"))
                    };
                    AddEventToActiveCycle(data, gcRestartEvStop);
                }
                else if (eventName == "GC/PinObjectAtGCTime")
                {
                    var gcPinObjectAtGCTimeEvent = new GCPinObjectAtGCTimeEvent
                    {
                        EventType = "GCPinObjectAtGCTime",
                        EventName = eventName,
                        HandleID = (ulong)data.PayloadByName("HandleID"),
                        ObjectID = (ulong)data.PayloadByName("ObjectID"),
                        ObjectSize = GetInt(data.PayloadByName("ObjectSize")),
                        TypeName = (string)data.PayloadByName("TypeName"),
                        ClrInstanceID = GetInt(data.PayloadByName("ClrInstanceID")),
                        Timestamp = data.TimeStamp.ToString("o"),
                    };
                    AddEventToActiveCycle(data, gcPinObjectAtGCTimeEvent);
                }
                

            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error processing event: {ex.Message}");
                Logger.Log("Error processing event: " + ex.Message);
                Logger.Log(ex.ToString());
            }

        };

        // Dispatches events to the handlers above on this thread until the session is stopped.
        session.Source.Process();  // This blocks until capture ends

    }

    /// <summary>
    /// Null becomes an empty string, so the string fields it fills are never null.
    /// </summary>
    static string ToStringSafe(object obj)
    {
        return obj == null ? "" : obj.ToString();
    }

    /// <summary>
    /// Works from the value's text, so it accepts any payload type whose text is an integer; a
    /// non-numeric value, or one too large for int such as 4294967296, gives 0.
    /// </summary>
    static int GetInt(object obj)
    {
        if (obj == null) return 0;
        if (int.TryParse(obj.ToString(), out int val)) return val;
        return 0;
    }

    static double GetDouble(object obj)
    {
        if (obj == null) return 0.0;
        if (double.TryParse(obj.ToString(), out double val)) return val;
        return 0.0;
    }

    /// <summary>
    /// Works from the value's text the same way; a negative value such as -1 does not parse as
    /// ulong and gives 0.
    /// </summary>
    static ulong GetULong(object obj)
    {
        if (obj == null) return 0;
        if (ulong.TryParse(obj.ToString(), out ulong val)) return val;
        return 0;
    }


    /// <summary>
    /// Unlike ToStringSafe, null stays null here.
    /// </summary>
    static string GetString(object value) => value?.ToString();
    /// <summary>
    /// The payload field is matched by name without regard to case; a value that does not parse as
    /// int leaves countVal at 0.
    /// </summary>
    static void AddEventToActiveCycle(TraceEvent data, GCEventBase ev)
    {
        // Try to extract GC Count if it's in the payload
        int countVal = 0;
        bool foundCount = false;
        foreach (var name in data.PayloadNames)
        {
            if (string.Equals(name, "Count", StringComparison.OrdinalIgnoreCase))
            {
                foundCount = true;
                countVal = GetInt(data.PayloadByName("Count")); // or GetULong as appropriate
                break;
            }
        }

        var ts = data.TimeStamp;
      

        lock (activeCyclesLock)
        {
            // 1) Direct match if the event has an explicit GC Count
            if (foundCount && activeCycles.TryGetValue(countVal, out var cycle))
            {
                cycle.Events.Add(ev);
                return;
            }

            // 2) Otherwise, attempt an overlap-based matching approach

            foreach (var kvp in activeCycles)
            {
                var currentCycle = kvp.Value;

                // We expect cycle.StartTime to be an ISO 8601 string
                if (!DateTime.TryParse(currentCycle.StartTime, out var cycleStartTime))
                {
                    continue;
                }

                // If the cycle doesn't have a StopTime, assume it's still ongoing
                if (string.IsNullOrEmpty(currentCycle.StopTime))
                {
                    // If event is after cycle start, attach
                    if (ts >= cycleStartTime)
                    {
                        currentCycle.Events.Add(ev);
                        return;
                    }
                }
                else
                {
                    // If we have a StopTime, see if this event fits [start, stop + tolerance]
                    if (DateTime.TryParse(currentCycle.StopTime, out var cycleStopTime))
                    {
                        // e.g. 1-second tolerance after StopTime
                        if (ts >= cycleStartTime && ts <= cycleStopTime.AddMilliseconds(1000))
                        {
                            currentCycle.Events.Add(ev);
                            return;
                        }
                    }
                    else
                    {
                        // If StopTime parse fails, treat cycle as ongoing
                        if (ts >= cycleStartTime)
                        {
                            currentCycle.Events.Add(ev);
                            return;
                        }
                    }
                }
            }

            // 3) If we reach here, no suitable cycle was found and the event is dropped
        }
    }


    /// <summary>
    /// Called from the writer thread after each write in continuous mode, and logs on every call.
    /// The threshold of 1416 minutes after the creation date's midnight falls late on that same
    /// day, so comparing it against today's midnight returns early on the creation day and rotates
    /// on any later day. For a file created on day D, the limit is D at 23:36, and at D+1 the
    /// midnight value is past it.
    /// </summary>
    static void RotateIfNeeded()
    {
        Logger.Log("Inside the RotateIfNeeded method...");        
        // The parent of the process's current directory, not of the output file, is where the
        // rotated copies are kept.
        string parentFolder = Directory.GetParent(System.Environment.CurrentDirectory).FullName;
        // The file checked is the one being written, in the folder given to StartCapture; rotated
        // copies go to "brilarel-gc" beside the current directory.
        string jsonFile = fileStream.Name;

        //make sure the log file exists before rotation
        if(!File.Exists(jsonFile))
        {
            Logger.Log("JSON file does not exist " + jsonFile);
            return;
        }

        DateTime currentDay = DateTime.Now.Date;
        Logger.Log("Checking the log data with host date "+ currentDay);
        DateTime fileCreationDate = File.GetCreationTime(jsonFile).Date;
        Logger.Log("fileCreationDate->"+ fileCreationDate);
        DateTime fileCreationDatePlusThreshold = fileCreationDate.AddMinutes(1416);
        if (currentDay <= fileCreationDatePlusThreshold)
        {
            //no need to change the file name
            return;
        }
        Logger.Log("Date changed on the host machnine...");
        //rotate the json file
        try
        {

            string rotatedFile = GetNextRotatedLogFile(parentFolder, jsonLogFile);
            Console.WriteLine("rotatedFile=>" + rotatedFile);
            // The copy overwrites a file of the same name, though GetNextRotatedLogFile always
            // returns an index one past the highest found.
            File.Copy(jsonFile, rotatedFile, true);
            // Resetting the creation time makes the next check compare against today, so the
            // copied file is not rotated again on the same day.
            File.SetCreationTime(jsonFile, DateTime.Now); // Reset creation time

            // Flush current writers
            jsonWriter.Flush();
            // Flushing before truncation writes out anything still buffered now, so none of it
            // lands in the emptied file afterwards.
            streamWriter.Flush();
            fileStream.Flush();

            // Truncate the file
            fileStream.SetLength(0);


            fileStream.Position = 0;
            var meta = new
            {
                Type = ".Net"
            };
            string metaJson = JsonConvert.SerializeObject(meta);

            streamWriter.WriteLine(metaJson); // Write the metadata to the JSON file
            streamWriter.Flush(); // Ensure the metadata is written immediately
            jsonWriter.Flush();
            jsonWriter.Flush();                        
        }
        catch (Exception ex)
        {
            Logger.Log("Copy Failed: " + ex.ToString());
        }
       
        // This line runs whether or not the block above threw.
        Logger.Log("File Copied Successfully...");

    }

    /// <summary>
    /// Get the log file in the parent directory
    /// </summary>
    /// <param name="parentDir"></param>
    /// <param name="jsonLogFile"></param>
    /// <returns></returns>
    public static string GetNextRotatedLogFile(string parentDir, string jsonLogFile)
    {
        // Creates the rotation folder on first use, then looks for files named base_N.log and
        // returns the name with the next index. With gc_output_1234_0.log and gc_output_1234_2.log
        // present, the highest index is 2 and the result is gc_output_1234_3.log; with no matches
        // it is gc_output_1234_0.log.
        string logDir = Path.Combine(parentDir, "brilarel-gc");
        if (!Directory.Exists(logDir))
        {
            Directory.CreateDirectory(logDir);
        }

        string baseLogName = Path.GetFileNameWithoutExtension(jsonLogFile); // e.g. "GC_log"
        
        string filePattern = $"{baseLogName}_*.log";

        // Find all files matching the pattern in logDir
        string[] matchedFiles = Directory.GetFiles(logDir, filePattern);

        int maxIndex = -1;

        foreach (var file in matchedFiles)
        {
            // Get the file name without extension -> GC_log_3
            string nameWithoutExt = Path.GetFileNameWithoutExtension(file);
            // e.g. nameWithoutExt = "GC_log_3"

            // Split to extract the numeric index
            // We expect something like baseLogName + "_" + index
            // e.g. "GC_log_3".Split('_') => ["GC", "log", "3"]
            var splitted = nameWithoutExt.Split('_');
            if (splitted.Length > 0)
            {
                // last part should be the index
                if (int.TryParse(splitted[splitted.Length - 1], out int index))
                {
                    if (index > maxIndex)
                    {
                        maxIndex = index;
                    }
                }
            }
        }

        int nextIndex = maxIndex + 1;

        return Path.Combine(logDir, $"{baseLogName}_{nextIndex}.log");
    }

}
