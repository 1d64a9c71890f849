/*
 * Tests the -gc mode end to end against a live GcTarget process, checks that a bad duration stops
 * YC before any output, and checks how GCMonitor picks the next rotated log file name.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

public class GCMonitorTests
{
    /// <summary>The GcTarget project's build beside this one's, of the same configuration.</summary>
    private static Process StartGcTarget()
    {
        // Trimming the trailing slash makes GetDirectoryName drop the last folder; for a base
        // folder ending bin/Release/<tfm>/ this yields Release.
        string configuration = Path.GetFileName(Path.GetDirectoryName(YcProcess.Folder.TrimEnd('/')));
        string dll = Path.Combine(YcProcess.Folder, "../../../../GcTarget/bin", configuration, "net10.0/GcTarget.dll");
        var target = Process.Start(new ProcessStartInfo("dotnet", "\"" + Path.GetFullPath(dll) + "\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        });
        // Reading "ready" blocks until the target is about to start its allocation loop, so the
        // capture starts while collections are happening.
        Assert.Equal("ready", target.StandardOutput.ReadLine());
        return target;
    }

    [Fact]
    public void CapturesGcCyclesOfARunningDotNetProcess()
    {
        string dir = YcProcess.NewFolder();
        using (var target = StartGcTarget())
        {
            try
            {
                // The fourth argument limits the capture to five seconds; the finally kills the
                // target even when an assertion fails, so no child process is left running.
                var r = YcProcess.Run("-gc", target.Id.ToString(), dir, "5");
                Assert.Equal(0, r.ExitCode);
                Assert.DoesNotContain("YC failed", r.Out + r.Err);
            }
            finally
            {
                target.Kill();
            }

            // The output is named after the target's PID: a header object on the first line, then
            // one JSON object per GC cycle on each following line.
            string[] lines = File.ReadAllLines(Path.Combine(dir, "gc_output_" + target.Id + ".json"));
            Assert.Equal("{\"Type\":\".Net\"}", lines[0]);
            var cycles = lines.Skip(1).Select(JObject.Parse).ToList();
            Assert.NotEmpty(cycles);
            foreach (var cycle in cycles)
            {
                Assert.True((int)cycle["Count"] > 0);
                Assert.False(string.IsNullOrEmpty((string)cycle["StartTime"]));
                var types = cycle["Events"].Select(e => (string)e["EventType"]).ToList();
                Assert.Contains("GCStart", types);
                Assert.Contains("GCStop", types);
            }
            // A background collection runs while the target allocates, so its cycle holds
            // allocation ticks and the pauses within it.
            foreach (string type in new[] { "GCHeapStats", "GCMarkWithType", "GCAllocationTick", "GCSuspendEEStart", "GCRestartEEStop" })
                Assert.Contains(cycles, c => c["Events"].Any(e => (string)e["EventType"] == type));
        }
    }

    [Fact]
    public void InvalidDurationWritesNoOutput()
    {
        string dir = YcProcess.NewFolder();
        var r = YcProcess.Run("-gc", "1", dir, "abc");
        // For a duration that is not a number only the message is checked.
        Assert.Contains("Invalid duration: abc", r.Out);
        // A negative duration other than -1 fails before any output is started, and YC ends.
        r = YcProcess.Run("-gc", "1", dir, "-5");
        Assert.Equal(1, r.ExitCode);
        Assert.Empty(Directory.GetFiles(dir));
    }

    [Fact]
    public void RotatedLogFileTakesTheNextIndex()
    {
        string parent = YcProcess.NewFolder();
        // In an empty folder the brilarel-gc subfolder is created and index 0 is chosen.
        Assert.Equal(Path.Combine(parent, "brilarel-gc", "gc_output_7_0.log"), GCMonitor.GetNextRotatedLogFile(parent, "gc_output_7"));
        Assert.True(Directory.Exists(Path.Combine(parent, "brilarel-gc")));

        File.WriteAllText(Path.Combine(parent, "brilarel-gc", "gc_output_7_0.log"), "");
        File.WriteAllText(Path.Combine(parent, "brilarel-gc", "gc_output_7_3.log"), "");
        // With _0 and _3 present the result is _4, one past the highest index found, not the first
        // free one (1).
        Assert.Equal(Path.Combine(parent, "brilarel-gc", "gc_output_7_4.log"), GCMonitor.GetNextRotatedLogFile(parent, "gc_output_7"));
    }
}
