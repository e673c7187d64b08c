using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Companion.Launcher.Core;

/// <summary>
/// Snapshots a save-file tree into a checksummed ZIP with a manifest.
/// Restore replaces the named files only after every recorded hash
/// has verified, first backing up the current files. The manifest
/// path list is what restricts archives to the game's save locations.
/// </summary>
public static class SaveBackups
{
    private const string ManifestName = "companion-save-manifest.json";

    /// <summary>Backups above this are refused; a guard against
    /// ballooning app-data from an unbounded tree.
    /// </summary>
    private const long MaximumTotalBytes = 512L * 1024 * 1024;

    /// <summary>The sources copy into <paramref name="backupDirectory"/>
    /// — null when they hold no files (no save yet); an automatic
    /// backup prunes down to the newest <paramref name="keepAutomatic"/>.
    /// </summary>
    /// <param name="now">Backup time, or the current time.</param>
    public static SaveBackupEntry? Create(
        IReadOnlyList<string> sources, string backupDirectory,
        bool automatic, int keepAutomatic = 10,
        DateTimeOffset? now = null)
    {
        var files = Collect(sources);
        if (files.Count == 0)
            return null;
        if (files.Sum(file => file.File.Length) > MaximumTotalBytes)
            throw new IOException("The save files are too large to back up automatically.");

        Directory.CreateDirectory(backupDirectory);
        // The timestamp goes to the millisecond, so two backups within one second get different
        // names. Two in the same millisecond would collide, and File.Move would throw.
        var timestamp = (now ?? DateTimeOffset.Now).ToString("yyyyMMdd-HHmmss-fff");
        var name = $"{(automatic ? "auto" : "manual")}-{timestamp}.zip";
        var destination = Path.Combine(backupDirectory, name);
        // The partial archive sits beside the final one under a ".tmp" name. The later move is a
        // rename, and List, which only looks at "*.zip", never sees an unfinished archive.
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";

        try
        {
            var manifest = new List<object>();
            using (var archive = ZipFile.Open(temporary, ZipArchiveMode.Create))
            {
                foreach (var (_, file, relative) in files)
                {
                    // Each entry name starts with its index, such as "000/save.dat" and
                    // "001/save.dat". Two sources with the same relative path therefore never
                    // collide in the archive.
                    var entry = $"{manifest.Count:000}/{relative.Replace('\\', '/')}";
                    archive.CreateEntryFromFile(
                        file.FullName, entry, CompressionLevel.Optimal);
                    // This hash is what Restore later checks the stored entry against.
                    using var stream = file.OpenRead();
                    manifest.Add(new
                    {
                        entry,
                        source = file.FullName,
                        sha256 = Convert.ToHexString(
                            SHA256.HashData(stream)).ToLowerInvariant(),
                        bytes = file.Length,
                    });
                }
                // The manifest is written after every file entry. List skips any archive that has
                // no manifest.
                using var writer = new StreamWriter(
                    archive.CreateEntry(ManifestName).Open());
                writer.Write(JsonSerializer.Serialize(new
                {
                    version = 1,
                    automatic,
                    created = (now ?? DateTimeOffset.Now).ToString("O"),
                    files = manifest,
                }));
            }
            // The move runs only after the archive is disposed, so only a complete archive ever
            // gets the .zip name.
            File.Move(temporary, destination);
        }
        finally
        {
            // This runs only after a failure. After a successful move the temporary file no longer
            // exists.
            if (File.Exists(temporary))
                File.Delete(temporary);
        }

        // Pruning runs after the move, so the new backup counts toward the keep limit.
        if (automatic)
            Prune(backupDirectory, keepAutomatic);
        return List(backupDirectory).First(entry => entry.Name == name);
    }

    /// <summary>Catalog entries, newest first; archives without a
    /// readable manifest are ignored.
    /// </summary>
    public static IReadOnlyList<SaveBackupEntry> List(string backupDirectory)
    {
        if (!Directory.Exists(backupDirectory))
            return [];
        List<SaveBackupEntry> entries = [];
        foreach (var path in Directory.EnumerateFiles(backupDirectory, "*.zip"))
        {
            try
            {
                using var archive = ZipFile.OpenRead(path);
                var manifestEntry = archive.GetEntry(ManifestName);
                if (manifestEntry is null)
                    continue;
                using var document = JsonDocument.Parse(manifestEntry.Open());
                entries.Add(new SaveBackupEntry(
                    path,
                    Path.GetFileName(path),
                    DateTimeOffset.Parse(
                        document.RootElement.GetProperty("created").GetString()!),
                    document.RootElement.GetProperty("automatic").GetBoolean(),
                    new FileInfo(path).Length,
                    document.RootElement.GetProperty("files").GetArrayLength()));
            }
            catch (Exception failure)
                when (failure is InvalidDataException or System.Text.Json.JsonException
                    or IOException or KeyNotFoundException or FormatException)
            {
                continue;
            }
        }
        // The order comes from the manifest's created time, not the file name or file date.
        return [.. entries.OrderByDescending(entry => entry.Created)];
    }

    /// <summary>Replaces the files this backup names — each
    /// verified against its recorded SHA-256 before anything is
    /// written — with a manual backup first snapshotting the
    /// current ones, which is null when there are none. Files added since stay.
    /// </summary>
    public static SaveBackupEntry? Restore(
        SaveBackupEntry backup, IReadOnlyList<string> sources, string backupDirectory)
    {
        var roots = sources.Select(source => Path.GetFullPath(source)).ToArray();
        using var archive = ZipFile.OpenRead(backup.Path);
        using var document = JsonDocument.Parse(
            archive.GetEntry(ManifestName)?.Open()
            ?? throw new InvalidDataException("This backup has no manifest."));
        // Every path and entry is checked before anything is written. A foreign path or missing
        // entry aborts with no file touched.
        var planned = new List<(ZipArchiveEntry Entry, string Target, string Sha256)>();
        foreach (var item in document.RootElement.GetProperty("files").EnumerateArray())
        {
            var target = Path.GetFullPath(item.GetProperty("source").GetString()!);
            // The appended separator stops a root such as "Saves" from matching a sibling like
            // "Saves2\file".
            if (!roots.Any(root => target == root
                || target.StartsWith(
                    root.TrimEnd(Path.DirectorySeparatorChar)
                    + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException(
                    "This backup names a file outside the game's save locations.");
            var zipEntry = archive.GetEntry(item.GetProperty("entry").GetString()!)
                ?? throw new InvalidDataException("This backup is incomplete.");
            planned.Add((zipEntry, target, item.GetProperty("sha256").GetString()!));
        }
        // All hashes verify before any write, so a single mismatch leaves every current file
        // untouched.
        foreach (var item in planned)
        {
            using var entryStream = item.Entry.Open();
            if (Convert.ToHexString(SHA256.HashData(entryStream)).ToLowerInvariant()
                != item.Sha256)
                throw new InvalidDataException(
                    "This backup is damaged; nothing was restored.");
        }

        // The current files are snapshotted only after verification, so a damaged backup never
        // produces a safety backup.
        var safety = Create(sources, backupDirectory, automatic: false);
        foreach (var item in planned)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(item.Target)!);
            // The file is extracted beside its target and then moved over it, so the target is
            // only ever replaced by a complete file.
            var temporary = item.Target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                item.Entry.ExtractToFile(temporary);
                File.Move(temporary, item.Target, overwrite: true);
            }
            finally
            {
                if (File.Exists(temporary))
                    File.Delete(temporary);
            }
        }
        return safety;
    }

    /// <summary>Deletes the oldest automatic backups beyond the
    /// keep count, manual ones never.
    /// </summary>
    private static void Prune(string directory, int keep)
    {
        // List is newest first, so Skip keeps the newest ones. Math.Max keeps at least one even
        // when keep is 0 or negative. With keep 10 and 12 automatic backups, the 2 oldest are
        // deleted.
        foreach (var old in List(directory).Where(entry => entry.Automatic)
            .Skip(Math.Max(1, keep)))
            File.Delete(old.Path);
    }

    /// <summary>Sources are whole files or directories whose files,
    /// bar temporary and lock files, copy recursively.
    /// </summary>
    private static List<(string Root, FileInfo File, string Relative)> Collect(
        IReadOnlyList<string> sources)
    {
        List<(string Root, FileInfo File, string Relative)> files = [];
        // Ordinal ordering makes entry numbering deterministic for the same tree.
        foreach (var path in sources.Select(Path.GetFullPath))
        {
            if (File.Exists(path))
                files.Add((path, new FileInfo(path), Path.GetFileName(path)));
            else if (Directory.Exists(path))
                foreach (var file in Directory.EnumerateFiles(
                    path, "*", SearchOption.AllDirectories)
                    .Order(StringComparer.Ordinal))
                    if (!file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
                        && !file.EndsWith(".lock", StringComparison.OrdinalIgnoreCase))
                        files.Add((path, new FileInfo(file), Path.GetRelativePath(path, file)));
        }
        return files;
    }
}
