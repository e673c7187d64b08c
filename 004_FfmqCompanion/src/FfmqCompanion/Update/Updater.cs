namespace FfmqCompanion.Update;

public sealed record UpdateProgress(string Phase, long Done, long Total);

public sealed record InstallResult(
    string NewDirectory,
    int FilesReplaced,
    IReadOnlyList<string> Removed,
    IReadOnlyList<string> Warnings);

public sealed record FinishResult(
    string State,
    string OldDirectory,
    IReadOnlyList<string> Kept,
    string? Message);

public sealed class UpdateException : Exception
{
    /// <summary>
    /// Passing a caught exception as inner keeps its stack trace; omit it when nothing was caught.
    /// </summary>
    public UpdateException(string message, Exception? inner = null) : base(message, inner) { }
}
