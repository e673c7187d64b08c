/*
 * Runs a setup tool from a LaunchPlan to completion without a window and captures its exit code,
 * standard output and standard error. If the caller cancels, it kills the tool.
 */
using System.Diagnostics;

namespace Companion.Launcher.Core;

public sealed record ToolResult(int ExitCode, string StandardOutput, string StandardError);

public static class SetupProcessRunner
{
    public static async Task<ToolResult> RunAsync(LaunchPlan plan, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Reuses the game launch checks, so a missing executable or working directory throws
        // before anything starts.
        var start = ProcessGameRuntime.CreateStartInfo(plan);
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        start.CreateNoWindow = true;
        using var process = new Process { StartInfo = start };
        process.Start();
        // Drain both streams concurrently so a noisy tool cannot deadlock.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // InvalidOperationException is swallowed because the process can exit between the
            // check and the kill.
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
            // Ensure the process has not written to the redirected pipes after cancellation is reported.
            await process.WaitForExitAsync().ConfigureAwait(false);
            await Task.WhenAll(stdout, stderr).ConfigureAwait(false);
            // The original cancellation is rethrown, so any output read so far is discarded.
            throw;
        }
        var code = process.ExitCode;
        var output = await stdout.ConfigureAwait(false);
        var error = await stderr.ConfigureAwait(false);
        return new ToolResult(code, output, error);
    }
}
