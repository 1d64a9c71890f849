/*
 * Calls ClrAttachHelper directly, checking how an attach-failure message is shaped and that a null
 * data target is refused.
 */
using System;
using Xunit;

public class ClrAttachHelperTests
{
    [Fact]
    public void LongExceptionTextIsTruncated()
    {
        var ex = new Exception(new string('x', 7000));
        string message = ClrAttachHelper.FormatAttachToProcessFailure(42, ex);
        Assert.StartsWith("=== Could not attach to process (PID 42). ===", message);
        const string header = "Technical detail (for support):";
        string detail = message.Substring(message.IndexOf(header) + header.Length).Trim();
        // From a 7000-character message, the detail after the header keeps the first 6000
        // characters of ex.ToString() plus a truncation marker on its own line.
        Assert.Equal(ex.ToString().Substring(0, 6000) + Environment.NewLine + "... (truncated)", detail);
    }

    [Fact]
    public void NullDataTargetIsAnInternalError()
    {
        Assert.False(ClrAttachHelper.TryCreateRuntime(null, out var runtime, out var message));
        Assert.Null(runtime);
        Assert.Contains("Internal error", message);
    }
}
