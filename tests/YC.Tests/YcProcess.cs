using System;
using System.Diagnostics;
using System.IO;

/// <summary>
/// Runs the built YC.exe as its users do, as a child `mono YC.exe …` process.
/// </summary>
internal static class YcProcess
{
    public static string Folder => AppDomain.CurrentDomain.BaseDirectory;

    public static (int ExitCode, string Out, string Err) Run(params string[] args)
    {
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Folder, "YC.exe") + "\" " + string.Join(" ", args))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Folder
        };
        using (var p = Process.Start(psi))
        {
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEndAsync();
            // A run that hangs is killed after a minute and fails on its exit code.
            if (!p.WaitForExit(60000))
                p.Kill();
            p.WaitForExit();
            return (p.ExitCode, output.Result, err.Result);
        }
    }

    public static string NewFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "yc-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A process that is not .NET; the caller kills it.</summary>
    public static Process StartSleep() => Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
}
