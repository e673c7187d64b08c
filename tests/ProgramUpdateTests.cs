// FfmqCompanion is referenced under an alias: its global UpdateService and update records would hide CompanionLauncherUpdates'.
extern alias game;

using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Xunit;
using FinishResult = game::FfmqCompanion.Update.FinishResult;
using InstallResult = game::FfmqCompanion.Update.InstallResult;
using UpdateCheck = game::UpdateCheck;
using UpdateRelease = game::UpdateRelease;
using UpdateService = game::UpdateService;

namespace Companion.Tests;

// The program's own update (FfmqCompanion's UpdateService) against a release feed served by `python3 -m http.server`
// on 127.0.0.1 from a folder made here: the feed JSON, the release zip and its .sha256.
public sealed class ProgramUpdateTests : IDisposable
{
    /// <summary>
    /// The asset name the feed publishes. Publish drops its last four characters (".zip") to get
    /// the top folder that every zip entry sits under. The .sha256 file name and the download URLs
    /// are built from it as well.
    /// </summary>
    private const string Zip = "finalfantasymysticquest-9.9.0-windows-x64.zip";
    /// <summary>
    /// Each test instance gets its own new temp folder holding both the install and the served
    /// feed, so tests never share files. Dispose removes it recursively.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("program-update-").FullName;

    /// <summary>
    /// xUnit builds a new instance for each test, so each one starts from the same untouched 1.5.0
    /// folder.
    /// </summary>
    public ProgramUpdateTests()
    {
        // An installed release folder at 1.5.0 with the player's own files in it.
        Write("install/" + UpdateService.EngineName, "engine 1.5.0");
        Write("install/" + UpdateService.LauncherName, "launcher 1.5.0");
        Write("install/" + UpdateService.SetupMarker, "1.5.0");
        // config.ini and saves/slot1.sav are not in the 9.9.0 zip. Their text after an update
        // shows that the update left the player's files alone.
        Write("install/config.ini", "[Graphics]\nFullscreen = 1\n");
        Write("install/saves/slot1.sav", "progress");
    }

    public void Dispose() => Directory.Delete(root, true);

    private string Install => Path.Combine(root, "install");

    /// <summary>
    /// Paths are relative to root and may name subfolders, such as install/saves. The parent folder
    /// is created first because File.WriteAllText does not create directories.
    /// </summary>
    private void Write(string relative, string text)
    {
        string path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Gives the lowercase hex form used in .sha256 files and in the feed's "sha256:" digests.
    /// BitConverter yields uppercase pairs joined by dashes, so "AB-01" becomes "ab01".
    /// </summary>
    private static string Sha256(byte[] bytes)
    {
        using SHA256 sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Builds one asset object of the feed JSON. The $$ raw string takes {{ }} for interpolation,
    /// so single braces stay literal JSON. An omitted digest is written as an empty string, and
    /// size is a fixed 10 whatever the file's real length.
    /// </summary>
    private static string Asset(string name, string url, string digest = "") =>
        $$"""{"name":"{{name}}","browser_download_url":"{{url}}","size":10,"digest":"{{digest}}"}""";

    // Every file and its text, so a refused update can be shown to have changed nothing.
    private static string Snapshot(string folder) => string.Join("\n", Directory.EnumerateFileSystemEntries(folder, "*", SearchOption.AllDirectories)
        .OrderBy(path => path, StringComparer.Ordinal)
        .Select(path => path + (File.Exists(path) ? "=" + File.ReadAllText(path) : "/")));

    /// <summary>Serves a folder with `python3 -m http.server` on a free loopback port until disposed.</summary>
    private sealed class FeedServer : IDisposable
    {
        /// <summary>
        /// The running python server. Dispose kills it and waits for it to exit.
        /// </summary>
        private readonly Process process;
        public readonly string Url;

        public FeedServer(string folder)
        {
            Directory.CreateDirectory(folder);
            // Port 0 lets the operating system pick a free loopback port. The probe is stopped at
            // once so python can bind that same port.
            TcpListener probe = new(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            // Both output streams are redirected and drained asynchronously by the two
            // Begin...ReadLine calls. This keeps the server's request log out of the test output
            // and stops a full pipe from blocking the server.
            process = Process.Start(new ProcessStartInfo("python3", $"-m http.server --bind 127.0.0.1 {port} --directory \"{folder}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            })!;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Polls until python accepts a connection: up to 101 tries, 100 ms apart, about 10
            // seconds. The exception filter lets the SocketException of the last try escape, so a
            // server that never starts fails the test.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using TcpClient client = new("127.0.0.1", port);
                    // A successful connect proves the server is listening, so the constructor can
                    // return.
                    return;
                }
                catch (SocketException) when (attempt < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            // Waiting for the exit ensures python no longer serves the feed folder when the test
            // class later deletes root.
            process.Kill();
            process.WaitForExit();
            process.Dispose();
        }
    }

    /// <summary>
    /// Builds the 9.9.0 release into the served folder: its zip (new engine and launcher, the setup marker and a
    /// new data file), the .sha256 (of other bytes when tampered) and the feed JSON with the release's digest.
    /// </summary>
    private void Publish(string feed, string url, bool tampered)
    {
        // The zip name without ".zip", plus a slash, becomes the common top folder inside the
        // archive.
        string top = Zip[..^4] + "/";
        using (ZipArchive archive = ZipFile.Open(Path.Combine(feed, Zip), ZipArchiveMode.Create))
        {
            // Writes four entries, which is the FilesReplaced count of 4 asserted after the
            // install.
            foreach ((string name, string text) in new[]
            {
                (UpdateService.EngineName, "engine 9.9.0"), (UpdateService.LauncherName, "launcher 9.9.0"),
                (UpdateService.SetupMarker, "9.9.0"), ("data/new.txt", "new in 9.9.0"),
            })
            {
                using StreamWriter writer = new(archive.CreateEntry(top + name).Open());
                writer.Write(text);
            }
        }
        // The hash is taken after the archive's using block has closed, so the zip file on disk is
        // complete. When tampered, both the .sha256 file and the feed digest carry the hash of the
        // bytes 1, 2, 3. The two published sums then agree with each other but not with the
        // downloaded zip.
        string sum = Sha256(tampered ? [1, 2, 3] : File.ReadAllBytes(Path.Combine(feed, Zip)));
        // Hash, two spaces, then the file name: the sha256sum output layout.
        File.WriteAllText(Path.Combine(feed, Zip + ".sha256"), $"{sum}  {Zip}\n");
        // The feed is a one-release array. The zip asset carries "sha256:" plus the sum as its
        // digest, and the .sha256 asset carries none.
        File.WriteAllText(Path.Combine(feed, "releases.json"),
            $$"""[{"tag_name":"v9.9.0","name":"9.9.0","body":"","assets":[{{Asset(Zip, url + Zip, "sha256:" + sum)}},{{Asset(Zip + ".sha256", url + Zip + ".sha256")}}]}]""");
    }

    /// <summary>
    /// The server must start before Publish, because the asset URLs need its port. The feed
    /// variable is process-wide, so the finally block clears it even when run throws. The server is
    /// disposed only after that block.
    /// </summary>
    private async Task<T> WithFeed<T>(bool tampered, Func<Task<T>> run)
    {
        using FeedServer server = new(Path.Combine(root, "feed"));
        Publish(Path.Combine(root, "feed"), server.Url, tampered);
        Environment.SetEnvironmentVariable(UpdateService.FeedVariable, server.Url + "releases.json");
        try
        {
            return await run();
        }
        finally
        {
            Environment.SetEnvironmentVariable(UpdateService.FeedVariable, null);
        }
    }

    [Fact]
    public void FeedChoiceSkipsDraftsNonVersionTagsAndReleasesWithoutTheZip()
    {
        // The URLs are only compared as strings in this test.
        const string url = "http://127.0.0.1:1/";
        // An uppercase 64-character digest, which is expected back lowercased.
        string digest = "sha256:" + new string('A', 64);
        string feed = $$"""
            [
              {"draft":true,"tag_name":"v3.0.0","assets":[{{Asset("finalfantasymysticquest-3.0.0-windows-x64.zip", url + "3")}}]},
              {"tag_name":"nightly","assets":[{{Asset("finalfantasymysticquest-nightly-windows-x64.zip", url + "n")}}]},
              {"tag_name":"v2.5.0","assets":[{{Asset("finalfantasymysticquest-2.5.0-linux-x64.zip", url + "l")}}]},
              {"tag_name":"v2.0.0","name":"","body":"## Fixes\n* **Saves** kept","assets":[
                {{Asset("finalfantasymysticquest-2.0.0-windows-x64.zip", url + "2", digest)}},
                {{Asset("finalfantasymysticquest-2.0.0-windows-x64.zip.sha256", url + "2s", "sha256:abc")}}]},
              {"tag_name":"2.0.0","name":"same version, later in the list","assets":[{{Asset("finalfantasymysticquest-2.0.0-windows-x64.zip", url + "x")}}]},
              {"tag_name":"v1.0.0","assets":[{{Asset("finalfantasymysticquest-1.0.0-windows-x64.zip", url + "1")}}]}
            ]
            """;

        // Walking the list: v3.0.0 is a draft, "nightly" is not a version, and v2.5.0 has only a
        // linux-x64 zip. That leaves v2.0.0, the later "2.0.0" entry of the same version, and
        // v1.0.0, which is lower.
        UpdateRelease latest = UpdateService.PickLatest(feed)!;

        Assert.Equal("2.0.0", latest.Version.ToString());
        // The release name is empty, so the title falls back to the tag; the first of two equal versions stays.
        Assert.Equal("v2.0.0", latest.Title);
        Assert.Equal(url + "2", latest.Zip.Url.ToString());
        Assert.Equal("finalfantasymysticquest-2.0.0-windows-x64", latest.TopFolder);
        // The markdown body "## Fixes\n* **Saves** kept" comes out with the heading marker and the
        // bold removed. The bullet becomes a dash and the lines are joined by CRLF.
        Assert.Equal("Fixes\r\n- Saves kept", latest.Notes);
        // A well-formed digest is kept lowercased; a malformed one is dropped.
        Assert.Equal(new string('a', 64), latest.Zip.Sha256);
        // "sha256:abc" is too short to be a SHA-256 hash, so the checksum file's digest is null.
        Assert.Null(latest.ChecksumFile.Sha256);
        // A feed with no matching zip asset gives null rather than an exception. A top-level
        // object instead of an array throws UpdateException.
        Assert.Null(UpdateService.PickLatest("""[{"tag_name":"v4.0.0","assets":[]}]"""));
        Assert.Throws<Companion.Launcher.Updates.UpdateException>(() => UpdateService.PickLatest("""{"tag_name":"v4.0.0"}"""));
    }

    [Fact]
    public async Task UpdateFromTheFeedInstallsAndTheNextStartFinishes()
    {
        // The check and the download need the server, so they run inside WithFeed. Everything
        // after this works on disk only.
        InstallResult installed = await WithFeed(tampered: false, async () =>
        {
            UpdateCheck check = await UpdateService.CheckAsync(Install);
            Assert.Equal("9.9.0", check.Latest!.Version.ToString());
            return await UpdateService.DownloadAndInstallAsync(Install, check.Latest);
        });

        // This updater replaces files in place: the new directory is the install itself.
        Assert.Equal(Install, installed.NewDirectory);
        Assert.Equal(4, installed.FilesReplaced);
        Assert.Equal("launcher 9.9.0", File.ReadAllText(Path.Combine(Install, UpdateService.LauncherName)));
        Assert.Equal("new in 9.9.0", File.ReadAllText(Path.Combine(Install, "data", "new.txt")));
        // The old files wait in the backup until the next start finishes the update.
        Assert.True(UpdateService.HasPendingFinish(Install));
        // Exactly one backup folder exists, and it still holds the 1.5.0 launcher.
        string backup = Assert.Single(Directory.GetDirectories(Install, ".companion-old-*"));
        Assert.Equal("launcher 1.5.0", File.ReadAllText(Path.Combine(backup, UpdateService.LauncherName)));

        // Stands in for the next start of the program.
        FinishResult finished = UpdateService.FinishPending(Install);

        Assert.Equal("updated", finished.State);
        Assert.False(UpdateService.HasPendingFinish(Install));
        // The ".companion-*" pattern covers the backup and any other folder with that prefix.
        Assert.Empty(Directory.GetDirectories(Install, ".companion-*"));
        Assert.Equal("progress", File.ReadAllText(Path.Combine(Install, "saves", "slot1.sav")));
        Assert.Equal("[Graphics]\nFullscreen = 1\n", File.ReadAllText(Path.Combine(Install, "config.ini")));
        // Finishing runs once: a second start has nothing left to do.
        Assert.Equal("none", UpdateService.FinishPending(Install).State);
    }

    [Fact]
    public async Task ChecksumMismatchIsRefusedAndTheInstallIsLeftAsItWas()
    {
        // Records every path and file text before the update, so the whole tree can be compared
        // afterwards.
        string before = Snapshot(Install);

        var refused = await WithFeed(tampered: true, async () =>
        {
            UpdateCheck check = await UpdateService.CheckAsync(Install);
            // ThrowsAsync returns the exception, and WithFeed passes it out as the lambda's
            // result.
            return await Assert.ThrowsAsync<Companion.Launcher.Updates.UpdateException>(() => UpdateService.DownloadAndInstallAsync(Install, check.Latest!));
        });

        Assert.StartsWith("The download does not match its published checksum", refused.Message);
        // An identical snapshot shows that no file was added, removed or changed.
        Assert.Equal(before, Snapshot(Install));
    }
}
