/*
 * Sealed records holding a named progress phase with its counts, and the results of the install
 * and finish steps.
 */
namespace FfmqCompanion.Update;

public sealed record UpdateProgress(string Phase, long Done, long Total);

public sealed record InstallResult(
    string NewDirectory,
    int FilesReplaced,
    IReadOnlyList<string> Removed,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Message is the only nullable member in these records, so readers of a FinishResult must handle
/// it being absent.
/// </summary>
public sealed record FinishResult(
    string State,
    string OldDirectory,
    IReadOnlyList<string> Kept,
    string? Message);
