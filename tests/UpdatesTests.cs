/*
 * Drives the launcher's updater end to end without a network. ReleaseServer, an
 * HttpMessageHandler, answers every request from an in-memory map of paths to bytes, which Release
 * and Feed fill with zips, .sha256 files and the feed JSON. Each test starts from version 1.0.0 in
 * games/v1.0.0 under a fresh temp root. The tests check that a newer release goes into a sibling
 * folder, with a pointer file in games naming its launcher. They also check that bad checksums,
 * unsafe zips, failed migrations and unsuitable or locked installs leave the current install as it
 * was.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Companion.Launcher.Updates;
using Xunit;

namespace Companion.Tests;

/// <summary>
/// A game installed in games/v1.0.0 with its data beside it, updated from a release feed that a
/// handler serves from memory.
/// </summary>
public sealed class UpdatesTests : IDisposable
{
    /// <summary>
    /// The platform key that NewGame's source maps to a zip name pattern; Release names its zips
    /// with it too.
    /// </summary>
    const string Platform = "linux-x64";
    /// <summary>
    /// A GUID in the folder name keeps each test instance's tree apart.
    /// </summary>
    readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "updates-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// One handler is shared by every service a test creates, so Requests counts all of their
    /// requests.
    /// </summary>
    readonly ReleaseServer server = new();

    string Games => Path.Combine(root, "games");
    string Installed => Path.Combine(Games, "v1.0.0");
    /// <summary>
    /// The pointer file in games whose "launcher" entry names the current launcher relative to
    /// games, e.g. "v1.1.0/launcher.exe".
    /// </summary>
    string Pointer => Path.Combine(Games, UpdateInstaller.PointerName);

    public UpdatesTests()
    {
        Directory.CreateDirectory(Installed);
        File.WriteAllText(Path.Combine(Installed, "launcher.exe"), "1.0.0");
        // save.dat is the player data that a migration has to bring into the new folder.
        File.WriteAllText(Path.Combine(Installed, "save.dat"), "progress");
    }

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// A stub game whose version includes build metadata. The check test shows it read back as
    /// "1.0.0", so "+build.7" is dropped.
    /// </summary>
    sealed class Game : IUpdatableGame
    {
        public UpdateSource UpdateSource { get; init; } = null!;
        public string UpdateDataDirectory { get; init; } = null!;
        public string CurrentVersion { get; init; } = "1.0.0+build.7";
        public string InstallDirectory { get; init; } = null!;
        public Action<UpdateMigrationContext> Migrate { get; init; } = _ => { };
        /// <summary>
        /// Hands the call to the Migrate delegate, so each test can plug in its own migration step.
        /// </summary>
        public void MigrateInstall(UpdateMigrationContext context) => Migrate(context);
    }

    /// <summary>Serves the files put in it by path; anything else is a 404.</summary>
    sealed class ReleaseServer : HttpMessageHandler
    {
        /// <summary>
        /// Keyed by absolute path, e.g. "/dl/game-1.1.0-linux-x64.zip". The host is ignored, and a
        /// missing key returns 404.
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new();
        /// <summary>
        /// Counted so a test can prove that a check sent no request at all.
        /// </summary>
        public int Requests;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            Requests++;
            return Task.FromResult(Files.TryGetValue(request.RequestUri!.AbsolutePath, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }

    /// <summary>
    /// The feed override resolves to the path "/releases", which Feed fills. The {version} pattern
    /// matches Release's zip names, and launcher.exe is the file every package must contain.
    /// Without an argument, the install is games/v1.0.0 and the migration does nothing.
    /// </summary>
    Game NewGame(string? install = null, bool prereleases = false, Action<UpdateMigrationContext>? migrate = null) => new()
    {
        UpdateSource = new UpdateSource("owner", "game", new Dictionary<string, string> { [Platform] = "game-{version}-linux-x64.zip" }, "launcher.exe")
        {
            FeedOverride = new Uri("http://feed.test/releases"),
            IncludePrereleases = prereleases,
        },
        UpdateDataDirectory = Path.Combine(root, "data"),
        InstallDirectory = install ?? Installed,
        Migrate = migrate ?? (_ => { }),
    };

    /// <summary>
    /// Each entry's writer is closed before the next entry is created. The archive is disposed
    /// before ToArray so its central directory is already in the buffer.
    /// </summary>
    static byte[] Zip(params (string Name, string Text)[] files)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
            foreach (var (name, text) in files)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                    writer.Write(text);
        return buffer.ToArray();
    }

    static string Sha256(byte[] bytes)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>Publishes a release's zip and .sha256 and returns its feed entry.</summary>
    object Release(string version, bool prerelease = false, bool draft = false)
    {
        var name = $"game-{version}-{Platform}.zip";
        // Entries sit under a game-{version}/ top folder. launcher.exe holds the version text, so
        // reading it tells the installs apart.
        var zip = Zip(($"game-{version}/launcher.exe", version), ($"game-{version}/readme.txt", "notes"));
        server.Files["/dl/" + name] = zip;
        server.Files["/dl/" + name + ".sha256"] = Encoding.ASCII.GetBytes($"{Sha256(zip)}  {name}\n");
        // Serialized as JSON with these member names as property names. The zip's digest matches
        // the zip, and the .sha256 asset's digest is empty.
        return new
        {
            tag_name = "v" + version, draft, prerelease, name = "", body = "", html_url = "https://example.invalid/release",
            assets = new[]
            {
                new { name, size = zip.Length, browser_download_url = "http://feed.test/dl/" + name, digest = "sha256:" + Sha256(zip) },
                new { name = name + ".sha256", size = 100, browser_download_url = $"http://feed.test/dl/{name}.sha256", digest = "" },
            },
        };
    }

    /// <summary>
    /// Replaces the whole feed with the given releases, in the order given.
    /// </summary>
    void Feed(params object[] releases) => server.Files["/releases"] = JsonSerializer.SerializeToUtf8Bytes(releases);

    [Fact]
    public async Task CheckPicksTheNewestEligibleRelease()
    {
        // With prereleases off, 1.1.0 is the newest eligible release. 1.2.0-beta.1 is a prerelease
        // and 1.3.0 a draft.
        Feed(Release("1.0.5"), Release("1.1.0"), Release("1.2.0-beta.1", prerelease: true), Release("1.3.0", draft: true));
        using (var service = new UpdateService(NewGame(), server, Platform))
        {
            var check = await service.CheckAsync();
            Assert.Equal("1.0.0", service.CurrentVersion!.ToString());
            Assert.Equal("1.1.0", check.Latest!.Version.ToString());
            Assert.True(check.IsNewer);
            Assert.Equal("game-1.1.0-linux-x64.zip.sha256", check.Latest.ChecksumFile.Name);

            // The skip is stored under the game's update data folder, which the next service
            // reads.
            service.SkipVersion(check.Latest.Version);
        }
        // The skip is saved, so the next start's quiet check announces nothing.
        using (var next = new UpdateService(NewGame(), server, Platform))
        {
            Assert.Equal("1.1.0", next.Preferences.SkippedVersion);
            Assert.Null(await next.QuietCheckAsync());
        }

        // With prereleases on, 1.2.0-beta.1 is picked because it is above 1.1.0. The draft 1.3.0
        // is still excluded.
        using (var prereleases = new UpdateService(NewGame(prereleases: true), server, Platform))
            Assert.Equal("1.2.0-beta.1", (await prereleases.CheckAsync()).Latest!.Version.ToString());

        // A platform the source does not publish is not even asked about.
        var asked = server.Requests;
        using var other = new UpdateService(NewGame(), server, "macos-arm64");
        Assert.Null((await other.CheckAsync()).Latest);
        Assert.Equal(asked, server.Requests);
        Assert.Equal("No macos-arm64 builds are published for this game.", other.CannotInstallReason);
    }

    [Fact]
    public async Task InstallsIntoASiblingFolderAndTheNextStartReportsItOnce()
    {
        Feed(Release("1.1.0"));
        // Moves save.dat from the old folder to the new one. This is how a game carries its data
        // across an update.
        var game = NewGame(migrate: context => File.Move(Path.Combine(context.OldDirectory, "save.dat"), Path.Combine(context.NewDirectory, "save.dat")));
        using var service = new UpdateService(game, server, Platform);
        var result = await service.DownloadAndInstallAsync((await service.CheckAsync()).Latest!);

        var installed = Path.Combine(Games, "v1.1.0");
        Assert.Equal(installed, result.NewDirectory);
        Assert.Equal("1.1.0", File.ReadAllText(result.Launcher));
        Assert.Equal("progress", File.ReadAllText(Path.Combine(installed, "save.dat")));
        // Carried lists the two files that came from the package.
        Assert.Equal(new[] { "launcher.exe", "readme.txt" }, result.Carried.OrderBy(name => name));
        // The old folder is left untouched beside the new one.
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(Installed, "launcher.exe")));
        using (var pointer = JsonDocument.Parse(File.ReadAllText(Pointer)))
            Assert.Equal("v1.1.0/launcher.exe", pointer.RootElement.GetProperty("launcher").GetString());
        Assert.True(File.Exists(Path.Combine(installed, UpdateInstaller.MarkerName)));
        // The work folder and the lock are gone.
        Assert.Equal(new[] { installed, Installed }, Directory.GetDirectories(Games).OrderByDescending(d => d));
        Assert.Equal(new[] { Pointer }, Directory.GetFiles(Games));

        using var started = new UpdateService(NewGame(installed), server, Platform);
        var finish = started.FinishPending();
        // The next start runs from the new folder and gets the new and old versions plus the old
        // folder. A second call returns null, so the update is reported once.
        Assert.Equal(new UpdateFinish("1.1.0", "1.0.0", Installed, true), finish);
        Assert.Null(started.FinishPending());
    }

    [Fact]
    public async Task DamagedOrUnverifiableDownloadsAreRefused()
    {
        var entry = Release("1.1.0");
        Feed(entry);
        using var service = new UpdateService(NewGame(), server, Platform);
        var release = (await service.CheckAsync()).Latest!;
        const string zip = "/dl/game-1.1.0-linux-x64.zip";
        var good = server.Files[zip];

        // Dropping the last byte makes the zip's hash differ from both published sums.
        server.Files[zip] = good.Take(good.Length - 1).ToArray();
        var damaged = await Assert.ThrowsAsync<UpdateException>(() => service.DownloadAndInstallAsync(release));
        Assert.Contains("does not match its published checksum", damaged.Message);

        // The .sha256 file and the asset's digest must agree.
        server.Files[zip] = good;
        // The zip is restored, but the .sha256 now holds the hash of one zero byte, with no file
        // name. It contradicts the asset's digest.
        server.Files[zip + ".sha256"] = Encoding.ASCII.GetBytes(Sha256(new byte[1]) + "\n");
        var disagree = await Assert.ThrowsAsync<UpdateException>(() => service.DownloadAndInstallAsync(release));
        Assert.Contains("two published checksums disagree", disagree.Message);

        // The record "with" copy strips both sums, so the release has nothing to verify against.
        var unverifiable = release with { Package = release.Package with { Sha256 = null! }, ChecksumFile = null! };
        var none = await Assert.ThrowsAsync<UpdateException>(() => service.DownloadAndInstallAsync(unverifiable));
        Assert.Contains("no published checksum", none.Message);

        // Nothing was left behind: no new folder, no partial download, no work folder.
        Assert.Equal(new[] { Installed }, Directory.GetDirectories(Games));
        Assert.Empty(Directory.GetFiles(Games));
    }

    [Fact]
    public void UnsafeOrIncompletePackagesAreRefusedBeforeAnythingIsWritten()
    {
        var staging = Path.Combine(root, "staging");
        foreach (var (files, message) in new[]
        {
            (new[] { ("game/launcher.exe", "x"), ("game/../../escaped.txt", "x") }, "unsafe path"),
            (new[] { ("launcher.exe", "x"), ("C:/escaped.txt", "x") }, "unsafe path"),
            (new[] { ("game/readme.txt", "x") }, "missing launcher.exe"),
            (new[] { ("game/launcher.exe", "x"), ("game/" + UpdateInstaller.MarkerName, "{}") }, "reserved file"),
        })
        {
            var zip = Path.Combine(root, "package.zip");
            File.WriteAllBytes(zip, Zip(files));
            // package.zip is overwritten each round. The four cases are a parent-folder path, a
            // drive-rooted path, a package without launcher.exe, and an entry using the reserved
            // marker name.
            var refused = Assert.Throws<UpdateException>(() => UpdateInstaller.ExtractVerified(zip, staging, "launcher.exe", 1 << 20));
            Assert.Contains(message, refused.Message);
            // Each case is refused before any entry is written to staging.
            Assert.Empty(Directory.GetFileSystemEntries(staging));
        }
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(root)!, "escaped.txt")));
    }

    [Fact]
    public async Task AFailedMigrationOrSwitchLeavesTheCurrentInstallAsItWas()
    {
        Feed(Release("1.1.0"));
        // The pointer holds arbitrary JSON that is compared byte for byte after each failed
        // update.
        File.WriteAllText(Pointer, "{\"version\":\"1.0.0\"}");
        var before = File.ReadAllBytes(Pointer);

        // The copy makes the new folder non-empty before the migration throws. The folder must
        // still be removed.
        var failing = NewGame(migrate: context =>
        {
            File.Copy(Path.Combine(context.OldDirectory, "save.dat"), Path.Combine(context.NewDirectory, "save.dat"));
            throw new IOException("Disk full.");
        });
        using (var service = new UpdateService(failing, server, Platform))
        {
            var error = await Assert.ThrowsAsync<UpdateException>(async () => await service.DownloadAndInstallAsync((await service.CheckAsync()).Latest!));
            // The IOException's message is embedded in the UpdateException's text.
            Assert.Equal("The update could not be installed: Disk full. Your current version was left exactly as it was.", error.Message);
        }
        Assert.False(Directory.Exists(Path.Combine(Games, "v1.1.0")));
        Assert.Equal(before, File.ReadAllBytes(Pointer));

        // A failure after the pointer moved puts the old pointer back.
        using (var service = new UpdateService(NewGame(), server, Platform) { InstallOptions = new() { Step = step => { if (step == "switched") throw new IOException("Stopped."); } } })
            await Assert.ThrowsAsync<UpdateException>(async () => await service.DownloadAndInstallAsync((await service.CheckAsync()).Latest!));
        Assert.Equal(before, File.ReadAllBytes(Pointer));
        // No new folder, lock or temp file is left, and the old folder still holds exactly its two
        // files.
        Assert.Equal(new[] { Installed }, Directory.GetDirectories(Games));
        Assert.Equal(new[] { Pointer }, Directory.GetFiles(Games));
        Assert.Equal(new[] { "launcher.exe", "save.dat" }, Directory.GetFiles(Installed).Select(Path.GetFileName).OrderBy(name => name));
        Assert.Equal("progress", File.ReadAllText(Path.Combine(Installed, "save.dat")));
    }

    [Fact]
    public async Task InstallsThatMustNotSelfUpdateAreRefused()
    {
        // A null platform cannot self-update at all.
        Assert.Equal("Self-update is not available on this platform.", UpdateInstaller.CannotSelfUpdateReason(NewGame(), null!));
        // root is not a version folder under games, so it is not treated as an installed release.
        Assert.StartsWith("This launcher is not running from an installed release folder", UpdateInstaller.CannotSelfUpdateReason(NewGame(root), Platform));
        Assert.StartsWith("The launcher cannot update itself from a drive's root folder", UpdateInstaller.CannotSelfUpdateReason(NewGame("/"), Platform));
        var inside = NewGame();
        // Preferences inside the install folder would be lost when the install moves to a sibling
        // folder, so this layout is refused.
        Assert.StartsWith("This game keeps its update preferences inside the install folder",
            UpdateInstaller.CannotSelfUpdateReason(new Game { UpdateSource = inside.UpdateSource, InstallDirectory = Installed, UpdateDataDirectory = Path.Combine(Installed, "data") }, Platform));
        // A recompdata folder in the install is refused. It is deleted again so the lock check
        // below sees a normal install.
        Directory.CreateDirectory(Path.Combine(Installed, "recompdata"));
        Assert.StartsWith("RecompLauncher manages this install", UpdateInstaller.CannotSelfUpdateReason(NewGame(), Platform));
        Directory.Delete(Path.Combine(Installed, "recompdata"));

        // A second update while one holds the lock is refused, not queued.
        Feed(Release("1.1.0"));
        using var service = new UpdateService(NewGame(), server, Platform);
        var release = (await service.CheckAsync()).Latest!;
        // Holds the lock file open with FileShare.None. The update fails at once rather than
        // waiting for the lock.
        using (new FileStream(Path.Combine(Games, ".companion-update.lock"), FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            Assert.Equal("Another update is already running.", (await Assert.ThrowsAsync<UpdateException>(() => service.DownloadAndInstallAsync(release))).Message);
    }
}
