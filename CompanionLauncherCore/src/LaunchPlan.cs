/*
 * Describes one process launch; Environment defaults to null when omitted.
 */
namespace Companion.Launcher.Core;

public sealed record LaunchPlan(
    string Executable,
    string WorkingDirectory,
    IReadOnlyList<string> Arguments,
    IReadOnlyDictionary<string, string>? Environment = null);
