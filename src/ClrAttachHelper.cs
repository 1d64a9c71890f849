/*
 * Builds the text users see when attaching to a process or opening its CLR through ClrMD fails,
 * and writes such text to the console and the log. FormatAttachToProcessFailure and
 * TryCreateRuntime each pick a headline, a cause and a list of suggestions for the failing case,
 * then hand them to BuildMessage, which lays them out in fixed sections. Exception text goes
 * through TrimDetail first so its length is capped. TryCreateRuntime checks a null target, then no
 * loaded CLR, then no local matching DAC, then a null or throwing CreateRuntime, and stops at the
 * first of these that fails.
 */
using System;
using System.Text;
using Microsoft.Diagnostics.Runtime;

/// <summary>
/// User-visible copy for common diagnostics setup issues (DAC / ClrMD, attach).
/// </summary>
internal static class ClrAttachHelper
{
    /// <summary>
    /// Largest number of exception-text characters kept in the technical detail section; TrimDetail
    /// cuts anything longer.
    /// </summary>
    private const int MaxTechnicalDetailLength = 6000;

    /// <summary>
    /// The console write comes first, so the message is shown even when Logger.Log throws; the
    /// empty catch keeps a logging failure from ending the program while it reports another
    /// failure.
    /// </summary>
    public static void WriteFailureToConsoleAndLog(string message)
    {
        Console.WriteLine(message);
        try
        {
            Logger.Log(message);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Both branches share the headline, e.g. pid 1234 gives "=== Could not attach to process (PID
    /// 1234). ===". A null exception gets a fixed cause and no detail section; otherwise ex.Message
    /// is the cause and the trimmed ex.ToString() is the detail.
    /// </summary>
    public static string FormatAttachToProcessFailure(int pid, Exception ex)
    {
        if (ex == null)
        {
            return BuildMessage(
                "Could not attach to process (PID " + pid + ").",
                "No exception details were captured.",
                new[]
                {
                    "Confirm the PID is correct and the process is still running.",
                    "Run with sufficient privileges if policy allows (try Administrator for restricted targets).",
                    "Security or anti-malware software may block cross-process attach; try an allow rule or test on a clean machine."
                },
                null);
        }

        return BuildMessage(
            "Could not attach to process (PID " + pid + ").",
            ex.Message,
            new[]
            {
                "Confirm the PID is correct and the process is still running.",
                "If you see \"Access denied\", run the tool elevated if your environment allows it, or run under an account that can debug/attach to that process.",
                "Some hosts (protected services, elevated targets) block a non-elevated tool from attaching.",
                "Anti-virus or endpoint protection may block process attach; temporarily exclude the tool or the target for testing."
            },
            TrimDetail(ex.ToString()));
    }

    /// <summary>
    /// Opens the CLR runtime for the target using ClrMD. Fails gracefully if DAC or runtime is missing.
    /// </summary>
    public static bool TryCreateRuntime(DataTarget target, out ClrRuntime runtime, out string userMessage)
    {
        // Setting both outputs first means every false return leaves runtime null, and the single
        // true return leaves userMessage null.
        runtime = null;
        userMessage = null;

        if (target == null)
        {
            userMessage = BuildMessage(
                "Internal error",
                "DataTarget was null.",
                new[]
                {
                    "This is unexpected; report it with your command line and tool version."
                },
                null);
            return false;
        }

        // An empty ClrVersions list is reported before any DAC lookup, since there is no runtime
        // to match a DAC against.
        if (target.ClrVersions.Count == 0)
        {
            userMessage = BuildMessage(
                "No .NET runtime found in the target process.",
                "The process does not have a loaded CLR that ClrMD can see (native-only process, CLR not started yet, or unsupported scenario).",
                new[]
                {
                    "Make sure the target is a .NET process and wait until managed code has started.",
                    "If the app loads .NET lazily, trigger the feature that loads the CLR, then retry.",
                    "If you are targeting the wrong PID, pick the process that hosts your .NET app."
                },
                null);
            return false;
        }

        // Only the first listed CLR is used, so a process with several loaded runtimes is
        // diagnosed through that one alone.
        ClrInfo clr = target.ClrVersions[0];
        string dacPath = clr.LocalMatchingDac;
        // A null or empty LocalMatchingDac means no matching DAC was found on this machine; this
        // is reported without calling CreateRuntime.
        if (string.IsNullOrEmpty(dacPath))
        {
            userMessage = BuildMessage(
                "Could not find the DAC (Data Access Component) for this .NET runtime.",
                "ClrMD needs a DAC file that matches the exact CLR build loaded in the target process. None was found next to the runtime or via symbol settings.",
                new[]
                {
                    "Repair or reinstall the same .NET runtime on this machine so the DAC sits beside clr.dll (or the CoreCLR layout for .NET Core / 5+).",
                    "Allow symbol resolution: set _NT_SYMBOL_PATH to include SRV* and the Microsoft symbol server URL, or ensure the machine can download symbols.",
                    "Offline/air-gapped: copy the correct mscordac*.dll from the same machine folder as the target's clr.dll / coreclr.dll (must match bitness: x86 vs x64).",
                    "If the target uses a newer .NET than this tool's ClrMD supports, upgrade Microsoft.Diagnostics.Runtime in the project and rebuild."
                },
                null);
            return false;
        }

        try
        {
            runtime = clr.CreateRuntime(dacPath, false);
            if (runtime == null)
            {
                userMessage = BuildMessage(
                    "CLR runtime object could not be created.",
                    "CreateRuntime returned null.",
                    new[]
                    {
                        "Retry after ensuring the target process is healthy.",
                        "Repair the .NET installation on this machine.",
                        "Upgrade ClrMD (Microsoft.Diagnostics.Runtime) and rebuild if the target uses a newer runtime."
                    },
                    null);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            userMessage = BuildMessage(
                "Failed to initialize the CLR diagnostic view (CreateRuntime).",
                ex.Message,
                new[]
                {
                    "Ensure the DAC matches the target: same machine, same bitness as the process (use 32-bit or 64-bit YC to match the target if you ship both).",
                    "Repair the .NET runtime installation.",
                    "Configure symbol path / DAC download if the error mentions symbols or DAC load.",
                    "Upgrade Microsoft.Diagnostics.Runtime (ClrMD) if the target CLR is newer than supported by this DLL."
                },
                TrimDetail(ex.ToString()));
            return false;
        }
    }

    /// <summary>
    /// Layout is the headline in "=== ===", a blank line, then "What went wrong:" with "(no
    /// detail)" for a null or empty cause. The suggestions header appears when the array has at
    /// least one entry, and whitespace-only entries are skipped under it. The detail section
    /// appears only for non-empty detail.
    /// </summary>
    private static string BuildMessage(string headline, string cause, string[] tryItems, string technicalDetail)
    {
        var sb = new StringBuilder();
        sb.AppendLine("=== " + headline + " ===");
        sb.AppendLine();
        sb.AppendLine("What went wrong: " + (string.IsNullOrEmpty(cause) ? "(no detail)" : cause));
        if (tryItems != null && tryItems.Length > 0)
        {
            sb.AppendLine();
            sb.AppendLine("What you can try:");
            foreach (var item in tryItems)
            {
                if (!string.IsNullOrWhiteSpace(item))
                    sb.AppendLine("  • " + item);
            }
        }

        if (!string.IsNullOrEmpty(technicalDetail))
        {
            sb.AppendLine();
            sb.AppendLine("Technical detail (for support):");
            sb.AppendLine(technicalDetail);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Null or empty input returns null so BuildMessage drops the detail section. Input of at most
    /// 6000 characters is returned as is; a 7000-character string keeps its first 6000 characters
    /// plus a newline and "... (truncated)".
    /// </summary>
    private static string TrimDetail(string detail)
    {
        if (string.IsNullOrEmpty(detail))
            return null;
        if (detail.Length <= MaxTechnicalDetailLength)
            return detail;
        return detail.Substring(0, MaxTechnicalDetailLength) + Environment.NewLine + "... (truncated)";
    }
}
