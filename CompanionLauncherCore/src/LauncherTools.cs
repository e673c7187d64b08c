using System.Text.Json;

namespace Companion.Launcher.Core;

/// <summary>
/// RequiresCleanDraft defaults to true, so a tool must pass false to clear it. A tool with
/// RequiresIdleGame is not to run while the game does.
/// </summary>
public sealed record LauncherTool(
    string Id,
    string Title,
    string Description,
    Func<LauncherToolContext, Task> RunAsync,
    bool RequiresCleanDraft = true,
    bool RequiresIdleGame = false);

public sealed record LauncherToolContext(
    ProfileDescriptor Profile,
    IReadOnlyDictionary<string, JsonElement> Values,
    object Owner,
    IProgress<OperationProgress> Progress,
    CancellationToken CancellationToken);
