/*
 * Collects per-type managed heap statistics for a running process as three snapshots taken ten
 * seconds apart. For each snapshot it attaches to the process passively and obtains a runtime
 * through ClrAttachHelper. It then walks every heap segment object by object, summing an object
 * count and a byte size per type name. Each snapshot goes to its own JSON file as soon as it is
 * taken, and the list of all snapshots goes to a merged file after the last one. A failed runtime
 * creation ends the capture early, leaving the earlier per-snapshot files but no merged file.
 */
using System;
using System.Collections.Generic;
using Microsoft.Diagnostics.Runtime;
using System.Web.Script.Serialization;
using System.IO;
using System.Threading;

/// <summary>
/// One row of the JSON output; the lowercase property names become the JSON keys as written.
/// </summary>
internal class ObjectStats
{
    public string type { get; set; }
    public int count { get; set; }
    public ulong totalSize { get; set; }
}

class HeapStatsCollector
{
    // Multiple snapshots in one file, 10s apart (same pattern as ThreadDumpCollector).
    private const int HeapStatsCaptureCount = 3;
    private const int HeapStatsIntervalMilliseconds = 10000;

    /// <summary>
    /// filePath is used as the directory for the output files, and File.WriteAllText overwrites any
    /// file of the same name. An exception from AttachToProcess is not caught here, so it reaches
    /// the caller.
    /// </summary>
    public static void StartCapture(string targetPid, string filePath)
    {
        if (!int.TryParse(targetPid, out int pid))
        {
            Console.WriteLine("Invalid PID.");
            return;
        }

        var ser = new JavaScriptSerializer();
        // With the default length limit, Serialize would throw on a large heap summary or on the
        // merged file.
        ser.MaxJsonLength = int.MaxValue;

        var snapshots = new List<List<ObjectStats>>(capacity: HeapStatsCaptureCount);

        for (int snapshotNumber = 1; snapshotNumber <= HeapStatsCaptureCount; snapshotNumber++)
        {
            if (snapshotNumber > 1)
            {
                Console.WriteLine("Waiting {0} ms before heap snapshot {1}/{2}...", HeapStatsIntervalMilliseconds, snapshotNumber, HeapStatsCaptureCount);
                // The wait comes before every snapshot except the first, so three snapshots span
                // about twenty seconds plus walk time.
                Thread.Sleep(HeapStatsIntervalMilliseconds);
            }
            // Each snapshot attaches anew with a 5000 ms timeout, and the using block detaches
            // before the next wait.
            using (var dataTarget = DataTarget.AttachToProcess(pid, 5000, AttachFlag.Passive))
            {
                if (!ClrAttachHelper.TryCreateRuntime(dataTarget, out var runtime, out var errorMessage))
                {
                    ClrAttachHelper.WriteFailureToConsoleAndLog(errorMessage);
                    return;
                }

                Console.WriteLine("=== Heap stats snapshot {0}/{1} ===", snapshotNumber, HeapStatsCaptureCount);

                var stats = new List<ObjectStats>();
                // When the heap cannot be walked, an empty list is still recorded and written, so
                // each snapshot number still gets a file.
                if (runtime.Heap.CanWalkHeap)
                {
                    // Ordinal comparison keeps type names that differ only in case as separate
                    // rows.
                    Dictionary<string, (int count, ulong totalSize)> typeSummary = new Dictionary<string, (int, ulong)>(StringComparer.Ordinal);

                    // Objects start on pointer-size boundaries.
                    ulong alignMask = (ulong)runtime.PointerSize - 1;
                    int segmentCount = 0;
                    foreach (var segment in runtime.Heap.Segments)
                    {
                        segmentCount++;

                        int objectCount = 0;
                        ulong start = segment.Start;
                        ulong end = segment.Length + start;

                        ulong obj = start;
                        // Leading free blocks at the segment start are skipped by their raw size,
                        // without alignment. A zero size stops the skip so the loop cannot stay on
                        // the same address.
                        while (runtime.Heap.GetObjectType(obj)?.Name == "Free" && obj < end)
                        {
                            ulong size = runtime.Heap.GetObjectType(obj).GetSize(obj);
                            if (size == 0)
                                break;

                            obj += size;
                        }

                        while (obj < end)
                        {
                            ClrType type = runtime.Heap.GetObjectType(obj);
                            // An address whose type cannot be resolved has no size to step by.
                            if (type == null)
                                break; // Can't walk any further in this segment
                            var typeName = type.Name;

                            // A zero size or a throw from GetSize ends the walk of this segment,
                            // so objects after that address are not counted.
                            ulong size;
                            try
                            {
                                size = type.GetSize(obj);
                                if (size == 0)
                                    break; // Can't walk any further in this segment
                            }
                            catch
                            {
                                break; // Can't walk any further in this segment
                            }

                            if (!(typeSummary.TryGetValue(typeName, out var existing)))
                            {
                                existing = (0, 0);
                            }

                            // The value tuple read from the dictionary is a copy, so the updated
                            // pair must be stored back through the indexer.
                            typeSummary[typeName] = (
                                existing.count + 1,
                                existing.totalSize + size
                            );

                            objectCount++;
                            // Advances by the object's size rounded up to the pointer size, e.g. a
                            // 26-byte string at 0x1000 moves to 0x1020 on 64-bit.
                            obj += (size + alignMask) & ~alignMask;
                        }

                    }

                    foreach (var kvp in typeSummary)
                    {
                        Console.WriteLine($"kvp.Key : {kvp.Key}, Count : {kvp.Value.count}, Size, : {kvp.Value.totalSize}");
                        stats.Add(new ObjectStats
                        {
                            type = kvp.Key,
                            count = kvp.Value.count,
                            totalSize = kvp.Value.totalSize
                        });
                    }
                }
                else
                {
                    Console.WriteLine("Cannot walk heap. Possibly due to GC in progress or partial capture.");
                }

                snapshots.Add(stats);

                string jsonOneSnapshot = ser.Serialize(stats);
                string perSnapshotFileName = $"heap_stats_{pid}_{snapshotNumber}.json";
                string perSnapshotPath = Path.Combine(filePath, perSnapshotFileName);
                File.WriteAllText(perSnapshotPath, jsonOneSnapshot);
                Console.WriteLine("Written JSON to " + perSnapshotPath);
            }
        }

        // The merged JSON is an array that holds one array of rows per snapshot, in capture order.
        string json = ser.Serialize(snapshots);

        string mergedFileName = $"heap_stats_{pid}.json";
        string targetPath = Path.Combine(filePath, mergedFileName);
        File.WriteAllText(targetPath, json);
        Console.WriteLine("Written merged heap stats ({0} snapshots) to {1}", HeapStatsCaptureCount, targetPath);
    }
}
