using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace Companion.Launcher.Updates;

/// <summary>
/// Puts a downloaded, already-verified package onto disk as a sibling version folder and hands the
/// install over to it.
/// </summary>
/// <remarks>
/// The old folder is never deleted by this code.
/// </remarks>
public static class UpdateInstaller
{
    /// <summary>Written into an unpacked package: its version and the files it carried.</summary>
    internal sealed record PackageManifest(string Version, List<string> Files);

    /// <summary>Written into a folder that was just installed, until that folder first runs.</summary>
    internal sealed record Marker(string From, string FromVersion, string Version);

    /// <summary>Which release the front door should start next time.</summary>
    internal sealed record Pointer(string Version, string Directory, string Launcher);

    /// <summary>
    /// Written in camelCase, read back ignoring case, so marker and pointer files parse whatever
    /// casing their property names have.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true };

    /// <summary>Written into the package and into a freshly installed folder.</summary>
    public const string ManifestName = ".companion-package.json";

    /// <summary>Written into a freshly installed folder, read and deleted by its first run.</summary>
    public const string MarkerName = ".companion-update.json";

    /// <summary>Points the front doors at the installed release they should start.</summary>
    public const string PointerName = "companion-current.json";

    /// <summary>
    /// Work folders are created in the install's parent under this prefix plus eight hex
    /// characters, so each attempt gets its own folder.
    /// </summary>
    private const string WorkPrefix = ".companion-update-";

    /// <summary>
    /// Held while an update is downloading and installing; two installs at once would interleave
    /// their folders and markers. The file is deleted when it is closed.
    /// </summary>
    private const string LockName = ".companion-update.lock";

    // Enough for a release and everything a user has gathered around it, far beyond a real build.
    private const int MaxEntries = 200_000;

    /// <summary>
    /// Windows paths differ only in case name the same folder, so they must compare equal there.
    /// </summary>
    private static StringComparison PathComparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <returns>
    /// Why this launcher must not update itself, or <c>null</c> when it may. The caller shows this
    /// verbatim and must not offer the update.
    /// </returns>
    public static string? CannotSelfUpdateReason(IUpdatableGame game, string platform)
    {
        if (platform is null) return "Self-update is not available on this platform.";
        if (!game.UpdateSource.AssetPatterns.ContainsKey(platform))
            return $"No {platform} builds are published for this game.";

        string directory;
        try { directory = Path.GetFullPath(game.InstallDirectory); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return "The install folder could not be read.";
        }

        // Never install into a drive's root: its parent is the drive itself.
        if (Path.GetDirectoryName(directory) is null)
            return "The launcher cannot update itself from a drive's root folder.";

        if (UpdateEnvironment.IsManagedByRecompLauncher(directory))
            return "RecompLauncher manages this install. Update the game from RecompLauncher instead.";

        // No launcher where a release puts it: this is a copy of the game, not an installed release.
        if (!File.Exists(UpdatePaths.Combine(directory, game.UpdateSource.LauncherPath)))
            return "This launcher is not running from an installed release folder, so it cannot update itself.";

        // Carrying the data across means moving it from the old folder into the new one, so it has
        // to live outside the install.
        if (UpdatePaths.IsInside(game.UpdateDataDirectory, directory))
            return "This game keeps its update preferences inside the install folder. Updates need a user data folder outside it.";

        return null;
    }

    /// <summary>
    /// Unpacks a package into a staging folder and refuses it on any unsafe, reserved or duplicate
    /// path, a missing launcher, or a size beyond the limit. Returns the folder the package unpacked
    /// to and the files it holds.
    /// </summary>
    /// <remarks>
    /// A stranger's zip, a wrong-platform zip or a partial one fails here, before a single byte of
    /// the install is touched. Each written file's size is compared with its header.
    /// </remarks>
    public static (string Directory, IReadOnlyList<string> Carried) ExtractVerified(string zipPath, string staging, string launcherPath, long maxBytes)
    {
        var root = Path.GetFullPath(staging);
        Directory.CreateDirectory(root);

        using var archive = ZipFile.OpenRead(zipPath);
        if (archive.Entries.Count > MaxEntries)
            throw new UpdateException("The package lists far too many files. It was refused.");

        var entries = new List<(ZipArchiveEntry Entry, string[] Parts)>();
        foreach (var entry in archive.Entries)
        {
            var name = entry.FullName.Replace('\\', '/');
            var parts = name.Split('/');
            // Backslashes are already turned into slashes, so one check covers both separators. A
            // colon refuses drive-qualified names, and "." or ".." segments are refused anywhere
            // in the path, not only at the start.
            if (name.StartsWith('/') || name.Contains(':') || name.Contains('\0') || Path.IsPathRooted(name) || parts.Any(part => part == ".." || part == "."))
                throw new UpdateException($"The package contains an unsafe path ({entry.FullName}). It was refused.");

            // A directory entry names a folder, nothing more; every file inside it carries its own
            // full path and is checked on that basis.
            if (name.EndsWith('/')) continue;
            // Directory entries are skipped above, so an empty segment here comes from a doubled
            // slash or a path ending in one.
            if (parts.Any(part => part.Length == 0))
                throw new UpdateException($"The package contains an unsafe path ({entry.FullName}). It was refused.");

            entries.Add((entry, parts));
        }
        // A package holding only directory entries counts as empty.
        if (entries.Count == 0) throw new UpdateException("The package is empty. It was refused.");

        // When every file lives under one top-level folder, that folder is stripped.
        var strip = entries.All(item => item.Parts.Length > 1) && entries.Select(item => item.Parts[0]).Distinct(StringComparer.Ordinal).Count() == 1 ? 1 : 0;

        // On Windows, names differing only in case would unpack onto the same file, so they count
        // as duplicates.
        var files = new HashSet<string>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        var carried = new List<string>();
        long total = 0;

        foreach (var (entry, parts) in entries)
        {
            var rest = string.Join('/', parts.Skip(strip));
            // Checked after stripping, because these are the names the installer writes into the
            // top of the new folder itself. A packaged marker would be taken for a real one on
            // first run.
            if (rest == ManifestName || rest == MarkerName) throw new UpdateException($"The package contains a reserved file ({rest}). It was refused.");
            if (!files.Add(rest)) throw new UpdateException($"The package lists {rest} twice. It was refused.");

            // The sizes the headers declare count toward the limit; each written size is checked
            // against its header below.
            total += Math.Max(0, entry.Length);
            if (total > maxBytes) throw new UpdateException("The package unpacks to more than this launcher accepts. It was refused.");

            carried.Add(rest);
        }
        // Matched against the slash-joined, stripped paths, so launcherPath must use '/'
        // separators to be found.
        if (!files.Contains(launcherPath)) throw new UpdateException($"The package is missing {launcherPath}. It was refused.");

        // Nothing is written until every entry has passed the checks above, so a refused package
        // leaves the staging folder untouched.
        foreach (var (entry, parts) in entries)
        {
            var destination = UpdatePaths.Combine(root, string.Join('/', parts.Skip(strip)));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Duplicates were refused above, so a clash here can only be a file already in the
            // staging folder, and it makes the extraction fail.
            entry.ExtractToFile(destination, overwrite: false);

            // A package that unpacks to other than it declared was not the package that was verified.
            if (new FileInfo(destination).Length != entry.Length) throw new UpdateException("The package is damaged. It was refused.");
        }

        return (root, carried);
    }

    /// <summary>
    /// Unpacks, carries the user's data across, switches the front doors over, and returns once
    /// the release that will run next time is ready.
    /// </summary>
    public static UpdateInstallResult Install(IUpdatableGame game, UpdateRelease release, string verifiedZip, string workDirectory, UpdateInstallOptions? options = null, IProgress<UpdateProgress>? progress = null, CancellationToken cancel = default)
    {
        options ??= new();
        var source = game.UpdateSource;
        // Trimmed so GetDirectoryName yields the parent. For "C:\Games\Foo\" it would otherwise
        // return "C:\Games\Foo" itself.
        var current = Path.GetFullPath(game.InstallDirectory).TrimEnd(Path.DirectorySeparatorChar);
        var parent = Path.GetDirectoryName(current) ?? throw new UpdateException("The launcher cannot update itself from a drive's root folder.");
        var target = Path.Combine(parent, release.FolderName);

        if (string.Equals(target, current, PathComparison))
            throw new UpdateException("This version is already installed here.");

        // A folder or file already at that name is never overwritten.
        if (Directory.Exists(target) || File.Exists(target))
            throw new UpdateException($"A folder named {release.FolderName} already exists next to this install. Rename or remove it, then try again.");

        // The unpacked folder is moved into place from the work folder, so the two must sit side by side.
        if (!UpdatePaths.IsInside(workDirectory, parent))
            throw new UpdateException("Internal error: the update work folder must sit beside the install.");

        // Carrying the data across means moving it from the old folder into the new one, so it
        // must live outside the install.
        if (UpdatePaths.IsInside(game.UpdateDataDirectory, current))
            throw new UpdateException("Updates need a user data folder outside the install.");

        // An unparsable current version leaves the migration without a from-version, and the
        // marker records "".
        var from = ReleaseVersion.TryParse(game.CurrentVersion, out var parsed) ? parsed : null;

        progress?.Report(new UpdateProgress("Unpacking", 0, 1));
        options.Step?.Invoke("unpack");
        var (extracted, carried) = ExtractVerified(verifiedZip, Path.Combine(workDirectory, "extract"), source.LauncherPath, source.MaxDownloadBytes);

        // Written before the move, so the manifest travels with the folder into place.
        File.WriteAllText(Path.Combine(extracted, ManifestName), JsonSerializer.Serialize(new PackageManifest(release.Version.ToString(), carried.ToList()), Json), new UTF8Encoding(false));

        // This is the last cancellation point before anything outside the work folder changes.
        cancel.ThrowIfCancellationRequested();

        var pointer = Path.Combine(parent, PointerName);
        // The original bytes are kept so a rollback restores the pointer exactly, not a
        // re-serialised copy.
        var existingPointer = File.Exists(pointer) ? File.ReadAllBytes(pointer) : null;

        bool switched = false;
        bool pointerTouched = false;
        UpdateMigrationContext context;

        try
        {
            options.Step?.Invoke("switch-folder");
            Directory.Move(extracted, target);
            // Set straight after the move, so any later failure removes the new folder.
            switched = true;

            progress?.Report(new UpdateProgress("Carrying your files", 0, 1));
            context = new UpdateMigrationContext(current, target, from, release.Version, Path.GetFullPath(game.UpdateDataDirectory), carried, options.Step);
            game.MigrateInstall(context);
            cancel.ThrowIfCancellationRequested();

            options.Step?.Invoke("marker");
            // The marker is written only after migration succeeded, so a folder that carries one
            // already holds the user's data.
            File.WriteAllText(Path.Combine(target, MarkerName), JsonSerializer.Serialize(new Marker(current, from?.ToString() ?? "", release.Version.ToString()), Json), new UTF8Encoding(false));

            // The pointer is written to a temporary file and moved over the old one in one step.
            options.Step?.Invoke("pointer");
            var pointerValue = new Pointer(release.Version.ToString(), release.FolderName, $"{release.FolderName}/{source.LauncherPath}");
            // Example name: "companion-current.json.1a2b3c4d.tmp". It matches the pattern the
            // rollback deletes.
            var staged = $"{pointer}.{Guid.NewGuid().ToString("N")[..8]}.tmp";
            File.WriteAllText(staged, JsonSerializer.Serialize(pointerValue, Json), new UTF8Encoding(false));
            // Set before the move, so a failure in the move itself still triggers the restore and
            // the removal of the temporary file.
            pointerTouched = true;
            File.Move(staged, pointer, overwrite: true);

            options.Step?.Invoke("switched");
            progress?.Report(new UpdateProgress("Installed", 1, 1));
        }
        catch (Exception ex)
        {
            // The pointer goes back to what it was; an absent pointer stays absent.
            var cleanupFailures = new List<string>();
            if (pointerTouched)
            {
                try
                {
                    if (existingPointer is null)
                    {
                        if (File.Exists(pointer)) File.Delete(pointer);
                    }
                    else
                        File.WriteAllBytes(pointer, existingPointer);
                }
                catch (Exception pe) { cleanupFailures.Add($"restore {pointer} ({pe.Message})"); }
                // Removes any staged pointer copy, including ones left by earlier attempts.
                foreach (var temporary in Directory.EnumerateFiles(parent, PointerName + ".*.tmp"))
                    TryDelete(temporary);
            }

            // Only a folder this call moved into place is removed. One that already existed was
            // refused before anything ran.
            if (switched)
            {
                // A failed attempt must not leave a finished folder behind: a later install would
                // refuse to run while it was in the way.
                try { DeleteTree(target); } catch (Exception dex) { cleanupFailures.Add($"remove {target} by hand ({dex.Message})"); }
            }

            // A cancellation that was fully cleaned up after stays a cancellation.
            if (ex is OperationCanceledException && cleanupFailures.Count == 0) throw;

            // The installer's own messages already end in a full stop; others get one.
            var cause = ex is UpdateException ? ex.Message : ex.Message.TrimEnd('.') + ".";
            throw new UpdateException(cleanupFailures.Count == 0 ? $"The update could not be installed: {cause} Your current version was left exactly as it was." : $"The update failed ({cause}) and could not be fully undone: {string.Join("; ", cleanupFailures)}.", ex);
        }

        // After the switch, and never able to abort it: a shortcut that could not be updated is
        // only a warning.
        var warnings = new List<string>();
        var shortcuts = new List<string>();
        // The catch block above always throws, so context is always assigned by the time this
        // runs.
        try { shortcuts.AddRange(Shortcuts.Retarget(current, target, options.ShortcutDirectories ?? Shortcuts.DefaultDirectories())); }
        catch (Exception ex) { warnings.Add($"Shortcuts could not be updated: {ex.Message}"); }
        return new UpdateInstallResult(release.Version, current, target, UpdatePaths.Combine(target, source.LauncherPath), context.Carried.ToList(), shortcuts, warnings);
    }

    /// <summary>
    /// Downloads, verifies and installs, holding the lock file beside the install for the whole
    /// update.
    /// </summary>
    public static async Task<UpdateInstallResult> DownloadAndInstallAsync(IUpdatableGame game, UpdateRelease release, UpdateClient client, IProgress<UpdateProgress>? progress = null, UpdateInstallOptions? options = null, CancellationToken cancel = default)
    {
        var current = Path.GetFullPath(game.InstallDirectory).TrimEnd(Path.DirectorySeparatorChar);
        var parent = Path.GetDirectoryName(current) ?? throw new UpdateException("The launcher cannot update itself from a drive's root folder.");

        // Another launcher installing at the same time would interleave its folders and markers
        // with this one's. A second attempt is refused, not queued.
        FileStream gate;
        // FileShare.None makes a second open fail with IOException, reported as a running update.
        // The lock sits in the parent, so launchers from every sibling release contend for the
        // same file.
        try { gate = new FileStream(Path.Combine(parent, LockName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose); }
        catch (UnauthorizedAccessException) { throw new UpdateException($"The launcher cannot write to {parent}. Move the game folder somewhere you own to use updates. Administrator rights are never needed."); }
        catch (IOException)
        {
            throw new UpdateException("Another update is already running.");
        }

        // Placed in the parent so Install's side-by-side check passes and the unpacked folder
        // moves by a rename.
        var work = Path.Combine(parent, WorkPrefix + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            Directory.CreateDirectory(work);
            var zip = Path.Combine(work, "package.zip");
            await client.DownloadVerifiedAsync(release, zip, progress, cancel).ConfigureAwait(false);
            // Install does synchronous file work, so it runs off the caller's thread.
            return await Task.Run(() => Install(game, release, zip, work, options, progress, cancel), cancel).ConfigureAwait(false);
        }
        finally
        {
            // Cleanup happens while the lock is still held, so another update never sees this
            // attempt's work folder. After a successful install the unpacked folder has already
            // moved out.
            try { DeleteTree(work); } catch (Exception) { /* a leftover work folder is harmless */ }
            gate.Dispose();
        }
    }

    /// <summary>
    /// Reads any marker left by a freshly installed folder. It is read once and removed, so the
    /// message it backs says "updated" once and never again.
    /// </summary>
    public static UpdateFinish? FinishPending(string installDirectory)
    {
        var markerPath = Path.Combine(Path.GetFullPath(installDirectory), MarkerName);
        if (!File.Exists(markerPath)) return null;

        Marker? marker = null;
        try { marker = JsonSerializer.Deserialize<Marker>(File.ReadAllText(markerPath), Json); }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { /* nothing to say, and still removed */ }

        // Removed even when unreadable, so a damaged marker is not read again on every start.
        TryDelete(markerPath);

        if (marker is null || string.IsNullOrWhiteSpace(marker.From)) return null;
        // The last value tells the caller whether the old folder is still on disk.
        return new(marker.Version, marker.FromVersion, marker.From, Directory.Exists(marker.From));
    }

    /// <summary>Best-effort removal; an update's bookkeeping is never worth crashing over.</summary>
    internal static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Deletes a folder and everything in it. A linked folder is removed as a link, never
    /// followed; read-only files are deleted too.
    /// </summary>
    internal static void DeleteTree(string path)
    {
        var directory = new DirectoryInfo(path);
        if (!directory.Exists) return;
        // A link is removed as itself. Recursing into it would delete whatever it points at.
        if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            directory.Delete(false);
            return;
        }

        foreach (var entry in directory.EnumerateFileSystemInfos())
        {
            if (entry is DirectoryInfo child)
            {
                if ((child.Attributes & FileAttributes.ReparsePoint) != 0)
                    child.Delete(false);
                else
                    DeleteTree(child.FullName);
            }
            else
            {
                // On Windows a read-only file cannot be deleted until this attribute is cleared.
                entry.Attributes &= ~FileAttributes.ReadOnly;
                entry.Delete();
            }
        }
        // Every child has been removed by now, so a non-recursive delete is enough.
        directory.Delete(false);
    }
}
