namespace Companion.Launcher.Updates;

using System.Diagnostics;

/// <summary>
/// Checks for updates, offers them, downloads them, installs them.
///
/// One of these per running launcher. Everything is addressed to a
/// <see cref="IUpdatableGame"/> and a <see cref="UpdateSource"/> handed in,
/// so nothing here knows any particular game.
/// </summary>
public sealed class UpdateService : IDisposable
{
    readonly UpdateClient client;
    public UpdateInstallOptions InstallOptions { get; init; } = new();

    /// <param name="handler">
    /// For the person's network, and for tests that must not have one.
    /// </param>
    public UpdateService(IUpdatableGame game, HttpMessageHandler? handler = null)
        : this(game, handler, UpdatePlatform.Current) { }

    /// <param name="platform">This machine's name in the source's asset patterns, or <c>null</c> for one this build has no name for.</param>
    public UpdateService(IUpdatableGame game, HttpMessageHandler? handler, string? platform)
    {
        Game = game ?? throw new ArgumentNullException(nameof(game));
        Source = game.UpdateSource
            ?? throw new ArgumentException("The game did not declare an update source.", nameof(game));
        Platform = platform;
        // An unparseable version becomes null, which later lets any release count as an update.
        CurrentVersion = ReleaseVersion.TryParse(game.CurrentVersion, out var v) ? v : null;
        client = new UpdateClient(Source, handler);
        Preferences = UpdatePreferences.Load(game.UpdateDataDirectory, Source.CheckOnStartByDefault);
    }

    /// <summary>The running game.</summary>
    public IUpdatableGame Game { get; }
    public UpdateSource Source { get; }

    /// <summary>
    /// This machine's name in the source's asset patterns, or <c>null</c> for a
    /// build whose platform the patterns do not name.
    /// </summary>
    public string? Platform { get; }

    /// <summary>The running build's version, or <c>null</c> for an unstamped one.</summary>
    public ReleaseVersion? CurrentVersion { get; }

    /// <summary>
    /// Changes only through SkipVersion and SetCheckOnStart, each of which saves to disk first.
    /// </summary>
    public UpdatePreferences Preferences { get; private set; }

    /// <summary>
    /// Whether the source publishes an asset for this machine.
    /// </summary>
    public bool PlatformPublished => Platform is not null && Source.AssetPatterns.ContainsKey(Platform);

    /// <summary>Why the person cannot be offered updates, or <c>null</c> if they can.</summary>
    public string? CannotInstallReason => UpdateInstaller.CannotSelfUpdateReason(Game, Platform);

    /// <summary>
    /// Ask the source what the latest release is.
    /// </summary>
    public async Task<UpdateCheck> CheckAsync(CancellationToken cancel = default)
    {
        // Nothing to install on this machine, so there is nothing to find.
        if (Platform is null || !PlatformPublished)
            return new UpdateCheck(CurrentVersion, null);

        return new UpdateCheck(CurrentVersion, await client.FetchLatestAsync(Platform, cancel).ConfigureAwait(false));
    }

    /// <summary>
    /// Look only if the preferences say to, and say nothing if it finds nothing
    /// or cannot reach the source. Returns the release to announce, if any.
    /// </summary>
    public async Task<UpdateCheck?> QuietCheckAsync(CancellationToken cancel = default)
    {
        // Turned off, or nothing published for this machine: no request is made at all.
        if (!Preferences.CheckOnStart || !PlatformPublished) return null;
        try
        {
            var check = await CheckAsync(cancel).ConfigureAwait(false);
            // Only a newer release that the person has not skipped is announced.
            return check.IsNewer && !IsSkipped(check.Latest) ? check : null;
        }
        catch (Exception ex) when (ex is UpdateException or IOException
            or HttpRequestException or OperationCanceledException)
        {
            // A failed or cancelled startup check is treated like finding nothing, even when the
            // caller's own token cancelled it.
            return null;
        }
    }

    /// <summary>Whether this person asked not to hear about this release.</summary>
    public bool IsSkipped(UpdateRelease release)
    {
        var skipped = Preferences.SkippedVersion;
        // An unreadable skipped version skips nothing. Skipping 2.1.0 also silences 2.0.5, but not
        // 2.1.1.
        return skipped is not null
            && ReleaseVersion.TryParse(skipped, out var v)
            && release.Version <= v;
    }

    public void SkipVersion(ReleaseVersion version) =>
        Save(Preferences with { SkippedVersion = version.ToString() });

    public void SetCheckOnStart(bool enabled) =>
        Save(Preferences with { CheckOnStart = enabled });

    void Save(UpdatePreferences next)
    {
        // Writing before assigning means a failed save throws and leaves Preferences matching what
        // is on disk.
        next.Save(Game.UpdateDataDirectory);
        Preferences = next;
    }

    /// <summary>
    /// Download and install a release, and keep the install that is running.
    /// Run the installed launcher afterwards with <see cref="StartInstalledLauncher"/>,
    /// then close this one so it can be replaced.
    /// </summary>
    public Task<UpdateInstallResult> DownloadAndInstallAsync(
        UpdateRelease release,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken cancel = default)
    {
        // Being unable to self-update is reported before any comparison of versions.
        if (CannotInstallReason is { } why)
            throw new UpdateException(why);
        // An unstamped build has nothing to compare with, so it accepts any release.
        if (CurrentVersion is not null && release.Version <= CurrentVersion)
            throw new UpdateException("That version is not newer than this one.");
        return UpdateInstaller.DownloadAndInstallAsync(
            Game, release, client, progress, InstallOptions, cancel);
    }

    /// <summary>
    /// Carry out a replacement downloaded on an earlier run, once this one is not
    /// running.
    /// </summary>
    public UpdateFinish FinishPending() => UpdateInstaller.FinishPending(Game.InstallDirectory);

    /// <summary>Open the installed launcher, instead of this one.</summary>
    public static Process StartInstalledLauncher(UpdateInstallResult result) =>
        Process.Start(new ProcessStartInfo(result.Launcher)
        {
            WorkingDirectory = result.NewDirectory,
            UseShellExecute = false,
        })!;

    public void Dispose() => client.Dispose();
}
