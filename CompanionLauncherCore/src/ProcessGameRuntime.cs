/*
 * Turns a LaunchPlan into a running game process. CreateStartInfo requires the executable and
 * working directory to be absolute, existing paths, then copies arguments and environment
 * overrides into a ProcessStartInfo. Start launches it and hands the Process to a RunningGame,
 * which owns it from then on.
 */
using System.Diagnostics;

namespace Companion.Launcher.Core;

public static class ProcessGameRuntime
{
    public static RunningGame Start(LaunchPlan plan)
    {
        var process = new Process { StartInfo = CreateStartInfo(plan) };
        try
        {
            return process.Start() ? new RunningGame(process) : throw new IOException("The game process could not be started.");
        }
        catch
        {
            // Until RunningGame takes ownership, the Process is disposed here on any failure,
            // including the IOException raised when Start returns false.
            process.Dispose();
            throw;
        }
    }

    internal static ProcessStartInfo CreateStartInfo(LaunchPlan plan)
    {
        if (!Path.IsPathFullyQualified(plan.Executable) || !File.Exists(plan.Executable))
        {
            throw new FileNotFoundException("Configure an existing absolute executable path.", plan.Executable);
        }
        if (!Path.IsPathFullyQualified(plan.WorkingDirectory) || !Directory.Exists(plan.WorkingDirectory))
        {
            throw new DirectoryNotFoundException("The game's working directory does not exist.");
        }
        var start = new ProcessStartInfo(plan.Executable)
        {
            WorkingDirectory = plan.WorkingDirectory,
            UseShellExecute = false,
        };
        foreach (var argument in plan.Arguments)
        {
            start.ArgumentList.Add(argument);
        }
        // Mono ignores ArgumentList and splits Arguments by shell rules, so there each argument is
        // quoted into Arguments instead.
        if (Type.GetType("Mono.Runtime") is not null)
        {
            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes are not doubled again.
            start.Arguments = string.Join(" ", start.ArgumentList.Select(argument => "\"" + argument.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));
        }
        if (plan.Environment is not null)
        {
            foreach (var (key, value) in plan.Environment)
            {
                // Entries overwrite inherited variables that have the same key.
                start.Environment[key] = value;
            }
        }
        return start;
    }
}

public sealed class RunningGame : IDisposable
{
    private readonly Process process;

    internal RunningGame(Process process)
    {
        this.process = process;
    }

    public int ProcessId => process.Id;

    public bool HasExited => process.HasExited;

    public Task WaitForExitAsync(CancellationToken cancellationToken = default) => process.WaitForExitAsync(cancellationToken);

    public int ExitCode => process.ExitCode;

    public void Stop()
    {
        if (!process.HasExited)
        {
            // Kills the whole process tree, so processes the game spawned stop too; a game that
            // has already exited is left alone.
            process.Kill(entireProcessTree: true);
        }
    }

    public void Dispose() => process.Dispose();
}
