using System.Text.Json;

namespace Companion.Launcher.Core;

/// <summary>
/// RequiresCleanDraft defaults to true, so a tool must pass false to clear it.
/// </summary>
public sealed record LauncherTool(
    string Id,
    string Title,
    string Description,
    Func<LauncherToolContext, Task> RunAsync,
    bool RequiresCleanDraft = true);

public sealed record LauncherToolContext(
    ProfileDescriptor Profile,
    IReadOnlyDictionary<string, JsonElement> Values,
    object Owner,
    IProgress<OperationProgress> Progress,
    CancellationToken CancellationToken);
