/*
 * Drives YC.exe through YcProcess with missing, malformed or unknown arguments, checking the usage
 * text, the exit code of 1, the daily log file and the status file that -parse writes.
 */
using System;
using System.IO;
using Xunit;

public class CommandLineTests
{
    [Fact]
    public void NoArgumentsPrintsUsage()
    {
        var r = YcProcess.Run();
        Assert.Equal(1, r.ExitCode);
        Assert.Contains("YC.exe -gc <pid> <output_folder> [duration_seconds]", r.Out);
    }

    [Fact]
    public void FewerThanThreeArgumentsPrintsShortUsage()
    {
        // Two arguments are fewer than the three the usage line asks for, so only this one-line
        // usage is printed, not the fuller text shown with no arguments.
        var r = YcProcess.Run("-td", "1");
        Assert.Equal(1, r.ExitCode);
        Assert.Equal("Usage: YC.exe -td|-hd|-gc <pid> <output_folder> [duration_seconds]", r.Out.Trim());
    }

    [Fact]
    public void InvalidPidIsReportedAndLogged()
    {
        var r = YcProcess.Run("-td", "abc", YcProcess.NewFolder());
        Assert.Equal(1, r.ExitCode);
        Assert.Contains("Invalid PID: abc", r.Out);
        // The log lives under NetLogs in the test's base folder, which is also YC's working
        // directory, and is named by the local date at the time of the check.
        string log = Path.Combine(YcProcess.Folder, "NetLogs", "log_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
        Assert.Contains("Invalid PID: abc", File.ReadAllText(log));
    }

    [Fact]
    public void UnknownModeIsRejected()
    {
        var r = YcProcess.Run("-xx", "1", YcProcess.NewFolder());
        Assert.Equal(1, r.ExitCode);
        Assert.Contains("Unknown mode: -xx", r.Out);
    }

    [Fact]
    public void ParseIsDisabledAndWritesStatusOnlyWithFourthArgument()
    {
        string output = Path.Combine(YcProcess.NewFolder(), "out.json");
        var r = YcProcess.Run("-parse", "a", output);
        Assert.Equal(1, r.ExitCode);
        Assert.Contains("disabled", r.Err);
        // With three arguments no status file is written beside the output path; the run below
        // adds a fourth and then finds one, named by appending .status.txt.
        Assert.False(File.Exists(output + ".status.txt"));

        r = YcProcess.Run("-parse", "a", "b", output);
        Assert.Equal(1, r.ExitCode);
        string status = File.ReadAllText(output + ".status.txt");
        Assert.Contains("ok=False", status);
        Assert.Contains("message=The -parse command (ArtifactParser) is disabled", status);
    }
}
