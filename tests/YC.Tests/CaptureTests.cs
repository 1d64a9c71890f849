/*
 * Runs YC as a child process in its thread-dump and heap modes against a non-.NET sleep process
 * and against a PID taken to match no process, checking the printed guidance, the exit code and
 * that no files are written.
 */
using System.IO;
using Xunit;

/// <summary>-td and -hd against targets that ClrMD cannot read as .NET.</summary>
public class CaptureTests
{
    [Theory]
    [InlineData("-td")]
    [InlineData("-hd")]
    public void NonDotNetTargetGetsGuidanceAndNoOutput(string mode)
    {
        string dir = YcProcess.NewFolder();
        using (var sleep = YcProcess.StartSleep())
        {
            var r = YcProcess.Run(mode, sleep.Id.ToString(), dir);
            sleep.Kill();
            Assert.Contains("No .NET runtime found in the target process.", r.Out);
        }
        // Checked after the using block: a target without a .NET runtime must leave the fresh
        // folder from NewFolder empty.
        Assert.Empty(Directory.GetFiles(dir));
    }

    [Fact]
    public void ThreadDumpOfMissingProcessCannotAttach()
    {
        var r = YcProcess.Run("-td", int.MaxValue.ToString(), YcProcess.NewFolder());
        Assert.Contains("Could not attach to process (PID 2147483647).", r.Out);
    }

    [Fact]
    public void HeapStatsOfMissingProcessFails()
    {
        // Unlike -td, the heap mode ends with exit code 1 and reports on standard error.
        var r = YcProcess.Run("-hd", int.MaxValue.ToString(), YcProcess.NewFolder());
        Assert.Equal(1, r.ExitCode);
        Assert.Contains("YC failed:", r.Err);
    }
}
