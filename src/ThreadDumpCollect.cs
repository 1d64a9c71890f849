/*
 * Captures three managed thread dumps of a running process, ten seconds apart. Each one goes to
 * its own JSON file, and all of them go to a merged file after the last. Each capture attaches
 * passively, obtains a runtime through ClrAttachHelper and calls BuildThreadDumpList. That method
 * joins the runtime's threads with OS priority and CPU times looked up by OS thread id, and with
 * lock waits taken from ClrMD blocking objects. Thread records refer to each other by hex OS id
 * strings and by thread names. An attach or runtime failure ends the capture early with no merged
 * file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Diagnostics.Runtime;
using System.Web.Script.Serialization;
using System.IO;
using System.Diagnostics;

/// <summary>
/// One thread in a snapshot, whose property names are the JSON keys. StackTrace first holds one
/// "at" line per frame. It is later replaced by a text block that also carries a header and the
/// lock being waited on.
/// </summary>
internal class ThreadDumpInfo
{
    /// <summary>
    /// Built as "Thread-" plus the managed id rather than read from the thread; waiters are named
    /// this way in ThreadsBlockedByThis.
    /// </summary>
    public string ThreadName { get; set; }
    public int ManagedThreadId { get; set; }
    /// <summary>
    /// Hex text from FormatIDToHex; the lock linking pass parses it back to a number to match ids.
    /// </summary>
    public string OSThreadId { get; set; }
    public string ThreadType { get; set; }
    public bool IsAlive { get; set; }
    public List<string> StackTrace { get; set; }

    public string ManagedThreadPriority { get; set; }

    // Priority value of thread in OS
    public int? OsBasePriority { get; set; }
    /// <summary>
    /// Both priorities and the CPU times stay null when the OS thread is not found or rejects the
    /// query.
    /// </summary>
    public int? OsCurrentPriority { get; set; }

    /// <summary>
    /// Capture time minus the OS thread start time, left null when the start time is unknown or
    /// later than the capture.
    /// </summary>
    public long? ElapsedWallTimeMs { get; set; }
    public string ThreadStartTimeUtc { get; set; }
    public long? CpuUserTimeMs { get; set; }
    public long? CpuPrivilegedTimeMs { get; set; }
    public long? CpuTotalTimeMs { get; set; }

    // Blocking info
    public bool IsBlocked { get; set; }
    public string WaitingOnLock { get; set; }         // The lock (object address in hex) that this thread is waiting on
    public string WaitingOnObjectType { get; set; }   // (If available) The type of object that is locked (e.g. System::Object)
    public List<string> ThreadsBlockedByThis { get; set; }  // The names of the threads waiting for a lock held by this thread
    /// <summary>
    /// Filled from the waiters' WaitingOnLock values. A held lock nobody waits on never appears,
    /// and several waiters on one lock leave a single entry.
    /// </summary>
    public HashSet<string> HoldingLocks { get; set; }     // The lock (object address in hex) that this thread is holding
}

// OS view of one thread; a stat the thread rejects stays null
internal class OsThreadSnapshot
{
    public int? BasePriority { get; set; }
    public int? CurrentPriority { get; set; }
    public long? UserProcessorTimeMs { get; set; }
    public long? PrivilegedProcessorTimeMs { get; set; }
    public long? TotalProcessorTimeMs { get; set; }
    public DateTime? StartTimeUtc { get; set; }
}

/// <summary>
/// One capture: the UTC time taken just before the threads were read, plus the thread records.
/// </summary>
internal class ThreadDumpSnapshot
{
    public string CapturedAt { get; set; }
    public List<ThreadDumpInfo> Threads { get; set; }
}

class ThreadDumpCollector
{
    // Multiple snapshots in one file, 10s apart.
    private const int ThreadDumpCaptureCount = 3;
    private const int ThreadDumpIntervalMilliseconds = 10000;

    /// <summary>
    /// Uppercase hex with a 0x prefix and no padding, e.g. 1156 becomes "0x484"; OS ids and object
    /// addresses both pass through here.
    /// </summary>
    private static string FormatIDToHex(long id)
    {
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "0x{0:X}", id);
    }

    /// <summary>
    /// UTC text with millisecond precision and a Z suffix. A local time is converted first, so the
    /// same format serves capture and thread start times.
    /// </summary>
    private static string FormatCapturedAtUtc(DateTime utcNow)
    {
        return utcNow.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Per OS thread priority/times from <see cref="System.Diagnostics.ProcessThreadCollection"/> (correlate with CLR by OS thread id).</summary>
    private static Dictionary<uint, OsThreadSnapshot> TryBuildOsThreadSnapshotMap(int processId)
    {
        var map = new Dictionary<uint, OsThreadSnapshot>();
        try
        {
            using (var proc = Process.GetProcessById(processId))
            {
                foreach (ProcessThread pt in proc.Threads)
                {
                    var snap = new OsThreadSnapshot();
                    // Properties are read in order, so when one throws, the ones before it keep
                    // their values and the rest stay null.
                    try
                    {
                        snap.BasePriority = pt.BasePriority;
                        snap.CurrentPriority = pt.CurrentPriority;
                        snap.UserProcessorTimeMs = (long)pt.UserProcessorTime.TotalMilliseconds;
                        snap.PrivilegedProcessorTimeMs = (long)pt.PrivilegedProcessorTime.TotalMilliseconds;
                        snap.TotalProcessorTimeMs = (long)pt.TotalProcessorTime.TotalMilliseconds;
                        snap.StartTimeUtc = pt.StartTime.ToUniversalTime();
                    }
                    catch (InvalidOperationException)
                    {
                        // Some pseudo-threads may reject stats; keep defaults.
                    }
                    catch (NotSupportedException)
                    {
                    }

                    // Added even when its stats failed, and later matched against the CLR thread's
                    // OSThreadId.
                    map[(uint)pt.Id] = snap;
                }
            }
        }
        catch (ArgumentException)
        {
        }
        catch (InvalidOperationException)
        {
        }

        return map;
    }

    private static void ApplyOsSnapshotToThreadInfo(ThreadDumpInfo info, OsThreadSnapshot snap, DateTime captureUtc)
    {
        info.OsBasePriority = snap.BasePriority;
        info.OsCurrentPriority = snap.CurrentPriority;
        info.CpuUserTimeMs = snap.UserProcessorTimeMs;
        info.CpuPrivilegedTimeMs = snap.PrivilegedProcessorTimeMs;
        info.CpuTotalTimeMs = snap.TotalProcessorTimeMs;
        if (snap.StartTimeUtc.HasValue)
        {
            info.ThreadStartTimeUtc = FormatCapturedAtUtc(snap.StartTimeUtc.Value);
            var ms = (captureUtc - snap.StartTimeUtc.Value).TotalMilliseconds;
            // Negative spans are skipped, and the upper bound keeps the cast to long in range.
            if (ms >= 0 && ms <= long.MaxValue)
                info.ElapsedWallTimeMs = (long)ms;
        }
    }

    // Build the list of thread info (with stack traces and blocking details) from the current runtime
    private static List<ThreadDumpInfo> BuildThreadDumpList(ClrRuntime runtime, int processId, DateTime captureUtc)
    {
        // Keyed by OS thread id, this holds the one lock each thread waits for and is filled by
        // the first pass below.
        var osSnapshotsByOsId = TryBuildOsThreadSnapshotMap(processId);
        var list = new List<ThreadDumpInfo>();
        var threadWaitingMap = new Dictionary<uint, BlockingObject>();

        ClrHeap heap = runtime.Heap;
        foreach (var thread in runtime.Threads)
        {
            if (thread == null)
                continue;

            foreach (var block in thread.BlockingObjects)
            {
                Console.WriteLine("block.Taken->" + block.Taken);
                // Taken means the object is locked, so it counts as a wait only for a thread that
                // does not own it; if a thread has several, the last one wins in the map.
                if (block.Taken && (block.Owners == null || !block.Owners.Any(o => o != null && o.OSThreadId == thread.OSThreadId)))
                {
                    threadWaitingMap[thread.OSThreadId] = block;
                }
            }
        }

        // ---------------------------------------------------
        // WAITING THREADS: Which thread is waiting on which obj & who owns it?
        Console.WriteLine("=== WAITING THREADS ===");
        // Console report of the waits only; it changes nothing in the returned list.
        foreach (var kv in threadWaitingMap)
        {
            uint waitingThreadOSId = kv.Key;
            BlockingObject blockingObj = kv.Value;
            Console.WriteLine("Thread OSId = " + FormatIDToHex(waitingThreadOSId) + " waits on obj " + FormatIDToHex((long)blockingObj.Object));

            if (blockingObj.Owners != null)
            {
                foreach (var owner in blockingObj.Owners)
                {
                    if (owner != null)
                        Console.WriteLine("  Owned by OSId = " + FormatIDToHex(owner.OSThreadId));
                }
            }
            else
            {
                Console.WriteLine("  Owners is null");
            }
        }
        Console.WriteLine("========================");

        // Now iterate threads again and build final info
        foreach (var thread in runtime.Threads)
        {
            if (thread == null)
                continue;

            string osId = FormatIDToHex(thread.OSThreadId);
            // The first matching flag wins, so a thread pool worker that is also a background
            // thread is labelled ThreadPool.
            string threadType =
                thread.IsGC ? "GC" :
                thread.IsFinalizer ? "Finalizer" :
                thread.IsThreadpoolWorker ? "ThreadPool" :
                thread.IsBackground ? "Background" :
                "Foreground";

            var stackFrames = new List<string>();
            // Dead threads, and live ones with an empty stack, get a single placeholder line
            // instead of frames.
            if (thread.IsAlive && thread.StackTrace.Count > 0)
            {
                foreach (var frame in thread.StackTrace)
                {
                    stackFrames.Add("at " + StackFrameLineFormatter.FormatFrame(frame));
                }
            }
            else
            {
                stackFrames.Add(thread.IsAlive ? "[No stack trace available]" : "[Dead Thread]");
            }

            var info = new ThreadDumpInfo
            {
                ThreadName = "Thread-" + thread.ManagedThreadId,
                ManagedThreadId = thread.ManagedThreadId,
                OSThreadId = osId,
                ThreadType = threadType,
                IsAlive = thread.IsAlive,
                StackTrace = stackFrames,
                ThreadsBlockedByThis = new List<string>(),
                HoldingLocks = new HashSet<string>()
            };

            // Threads missing from the OS map keep null priorities and times.
            if (osSnapshotsByOsId.TryGetValue(thread.OSThreadId, out var osInfo))
                ApplyOsSnapshotToThreadInfo(info, osInfo, captureUtc);

            if (threadWaitingMap.TryGetValue(thread.OSThreadId, out var waitingBlock))
            {
                info.IsBlocked = true;
                info.WaitingOnLock = FormatIDToHex((long)waitingBlock.Object);

                // If the object's type cannot be resolved, the name falls back to System.Object.
                ClrType heldType = heap.GetObjectType(waitingBlock.Object);
                info.WaitingOnObjectType = heldType != null ? heldType.Name : "System.Object";
            }
            else
            {
                info.IsBlocked = false;
            }

            list.Add(info);
        }

        // Who is waiting on the locks this thread holds?
        foreach (var kv in threadWaitingMap)
        {
            uint waitingOSId = kv.Key;
            BlockingObject blocked = kv.Value;

            if (blocked.Owners == null)
            {
                // No known owners → the object is waiting on an unknown owner or it's unowned
                continue;
            }

            foreach (var owner in blocked.Owners)
            {
                if (owner == null)
                    continue;

                uint holderOSId = owner.OSThreadId;

                // find holding thread ...
                ThreadDumpInfo holderThreadInfo = null;
                foreach (var thr in list)
                {
                    // Convert thr.OSThreadId (( "0x484" )) to a uint or compare ints
                    string s = thr.OSThreadId.StartsWith("0x") ? thr.OSThreadId.Substring(2) : thr.OSThreadId;
                    uint parsedId = 0;
                    try { parsedId = Convert.ToUInt32(s, 16); } catch { }

                    if (parsedId == holderOSId)
                    {
                        holderThreadInfo = thr;
                        break;
                    }
                }

                if (holderThreadInfo != null)
                {
                    ThreadDumpInfo waitingThreadInfo = null;
                    foreach (var thr in list)
                    {
                        string s = thr.OSThreadId.StartsWith("0x") ? thr.OSThreadId.Substring(2) : thr.OSThreadId;
                        uint parsedId = 0; // parse
                        try 
                        { 
                            parsedId = Convert.ToUInt32(s, 16); 
                        } 
                        catch { }

                        if (parsedId == waitingOSId)
                        {
                            waitingThreadInfo = thr;
                            break;
                        }
                    }
                    // The waiter's record is found by an id taken from threadWaitingMap, so its
                    // WaitingOnLock was already set in the second pass.
                    if (waitingThreadInfo != null)
                    {
                        holderThreadInfo.ThreadsBlockedByThis.Add(waitingThreadInfo.ThreadName);
                        holderThreadInfo.HoldingLocks.Add(waitingThreadInfo.WaitingOnLock);
                    }
                }
            }
        }

        // Add thread names to the text
        foreach (var item in list)
        {
            var textStackFrames = new List<string>();
            string stateInfo = item.IsBlocked
                ? "BLOCKED (on object monitor)"
                : "RUNNING";

            textStackFrames.Add($"\"{item.ThreadName}\" Thread.State: {stateInfo}");
            foreach (var frame in item.StackTrace)
            {
                textStackFrames.Add("    " + frame);
            }

            if (item.IsBlocked && item.WaitingOnLock != null)
            {
                textStackFrames.Add(
                    $"    - waiting to lock <{item.WaitingOnLock}> (a {(item.WaitingOnObjectType ?? "System.Object")})"
                );
            }

            foreach (var t in textStackFrames)
            {
                Console.WriteLine(t);
            }
            Console.WriteLine();
            // The JSON therefore carries this text form, not the bare frame list.
            item.StackTrace = textStackFrames;
        }

        return list;
    }

    /// <summary>
    /// Each snapshot attaches anew with a 5000 ms timeout. An attach exception is formatted and
    /// reported through ClrAttachHelper, and then the capture stops, keeping the earlier
    /// per-snapshot files.
    /// </summary>
    public static void StartCapture(string targetPid, string filePath)
    {
        if (!int.TryParse(targetPid, out int pid))
        {
            Console.WriteLine("Invalid PID.");
            return;
        }

        // Raise MaxJsonLength so large dumps can be serialized
        var ser = new JavaScriptSerializer();
        ser.MaxJsonLength = int.MaxValue;

        var snapshots = new List<ThreadDumpSnapshot>(capacity: ThreadDumpCaptureCount);

        for (int snapshotNumber = 1; snapshotNumber <= ThreadDumpCaptureCount; snapshotNumber++)
        {
            if (snapshotNumber > 1)
            {
                Console.WriteLine("Waiting {0} ms before thread dump {1}/{2}...", ThreadDumpIntervalMilliseconds, snapshotNumber, ThreadDumpCaptureCount);
                System.Threading.Thread.Sleep(ThreadDumpIntervalMilliseconds);
            }

            DataTarget dataTarget;
            try
            {
                dataTarget = DataTarget.AttachToProcess(pid, 5000, AttachFlag.Passive);
            }
            catch (Exception exAttach)
            {
                string attachMsg = ClrAttachHelper.FormatAttachToProcessFailure(pid, exAttach);
                ClrAttachHelper.WriteFailureToConsoleAndLog(attachMsg);
                return;
            }

            using (dataTarget)
            {
                if (!ClrAttachHelper.TryCreateRuntime(dataTarget, out var runtime, out var errorMessage))
                {
                    ClrAttachHelper.WriteFailureToConsoleAndLog(errorMessage);
                    return;
                }

                Console.WriteLine("=== Thread dump snapshot {0}/{1} ===", snapshotNumber, ThreadDumpCaptureCount);
                // Read once so the CapturedAt text and each thread's elapsed time use the same
                // instant.
                var captureUtc = DateTime.UtcNow;
                var threadDump = BuildThreadDumpList(runtime, pid, captureUtc);
                var snapshot = new ThreadDumpSnapshot { CapturedAt = FormatCapturedAtUtc(captureUtc), Threads = threadDump };
                snapshots.Add(snapshot);

                string jsonOneSnapshot = ser.Serialize(snapshot);

                string perSnapshotFileName = $"thread_dump_{pid}_{snapshotNumber}.json";
                string perSnapshotPath = Path.Combine(filePath, perSnapshotFileName);
                File.WriteAllText(perSnapshotPath, jsonOneSnapshot);
                Console.WriteLine("Written JSON to " + perSnapshotPath);
            }
        }

        // Merged file: an array of snapshot objects in capture order, written only when every
        // capture succeeded.
        string json = ser.Serialize(snapshots);

        string mergedFileName = $"thread_dump_{pid}.json";
        string targetPath = Path.Combine(filePath, mergedFileName);
        File.WriteAllText(targetPath, json);
        Console.WriteLine("Written merged thread dump ({0} snapshots) to {1}", ThreadDumpCaptureCount, targetPath);
    }
}
