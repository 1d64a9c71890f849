/*
 * Entry point that reads a command, a process id and an output folder from the arguments. It hands
 * the capture to the thread dump, heap stats or GC collector. The -parse command is refused at
 * once, and the refusal can be recorded in a status file. The exit code is 1 for too few
 * arguments, a bad pid, an unknown command, the refused -parse command or any exception, and 0
 * otherwise.
 */
using System;
using System.IO;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            PrintUsage();
            return 1;
        }

        string command = args[0];

        try
        {
            if (string.Equals(command, "-parse", StringComparison.OrdinalIgnoreCase))
            {
                // disabling the function since it is not ready for production use
                Console.Error.WriteLine("[YC] The -parse command (ArtifactParser) is disabled in this build. It is not ready for production use.");
                // Logging errors are swallowed so they cannot replace the message already printed
                // or change the exit code.
                try { Logger.Log("[YC] The -parse command (ArtifactParser) is disabled in this build. It is not ready for production use."); } catch { }
                // args[3] is taken as the output path whose status file records the refusal.
                if (args.Length >= 4)
                    TryWriteStatusFile(args[3], ok: false, message: "The -parse command (ArtifactParser) is disabled in this build. It is not ready for production use.");
                return 1;
            }

            // Capture Collector commands: -td / -hd / -gc
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: YC.exe -td|-hd|-gc <pid> <output_folder> [duration_seconds]");
                return 1;
            }

            string targetPid = args[1];
            // The pid is only checked here; the collectors receive the original string and parse
            // it again.
            if (!int.TryParse(targetPid, out _))
            {
                Console.WriteLine($"Invalid PID: {targetPid}");
                Logger.Log($"Invalid PID: {targetPid}");
                return 1;
            }

            Console.WriteLine("Start capturing the details...");

            string filePath = args[2];

            if (string.Equals(command, "-td", StringComparison.OrdinalIgnoreCase))
            {
                ThreadDumpCollector.StartCapture(args[1], filePath);
            }
            else if (string.Equals(command, "-hd", StringComparison.OrdinalIgnoreCase))
            {
                HeapStatsCollector.StartCapture(args[1], filePath);
            }
            else if (string.Equals(command, "-gc", StringComparison.OrdinalIgnoreCase))
            {
                // An optional fourth argument is passed through as the duration text; without it
                // "30" is used.
                if (args.Length >= 4)
                {
                    GCMonitor.StartCapture(args[1], filePath, args[3]);
                }
                else
                {
                    GCMonitor.StartCapture(args[1], filePath, "30");
                }
            }
            else
            {
                Console.WriteLine($"Unknown mode: {command}");
                PrintUsage();
                return 1;
            }

            // 0 is returned whenever the chosen collector returns without throwing.
            return 0;
        }
        catch (Exception ex)
        {
            string msg = "YC failed: " + ex.Message;
            Console.Error.WriteLine(msg);
            try
            {
                Logger.Log(msg + Environment.NewLine + ex);
            }
            catch
            {
            }

            // A status file is written only for a -parse call that had an output path.
            TryWriteStatusFileFromArgs(args, msg);
            return 1;
        }
    }

    static void PrintUsage()
    {
        Console.WriteLine("Usage:");
        Console.WriteLine("  YC.exe -td <pid> <output_folder>");
        Console.WriteLine("  YC.exe -hd <pid> <output_folder>");
        Console.WriteLine("  YC.exe -gc <pid> <output_folder> [duration_seconds]");
    }

    static void TryWriteStatusFileFromArgs(string[] args, string message)
    {
        try
        {
            if (args != null && args.Length >= 4 && string.Equals(args[0], "-parse", StringComparison.OrdinalIgnoreCase))
                TryWriteStatusFile(args[3], ok: false, message: message);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Writes outputPath plus ".status.txt" as key=value lines: ok as True or False, timeUtc in
    /// round-trip "o" format, then output and message. Any failure, such as a missing folder, is
    /// swallowed so the caller's exit code stands.
    /// </summary>
    private static void TryWriteStatusFile(string outputPath, bool ok, string message)
    {
        try
        {
            string statusPath = outputPath + ".status.txt";
            string payload =
                "ok=" + ok + Environment.NewLine +
                "timeUtc=" + DateTime.UtcNow.ToString("o") + Environment.NewLine +
                "output=" + outputPath + Environment.NewLine +
                "message=" + message + Environment.NewLine;
            File.WriteAllText(statusPath, payload);
        }
        catch
        {
        }
    }
}
