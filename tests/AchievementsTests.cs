/*
 * Exercises RetroAchievements sign-in, refresh and session summaries against a Python server
 * script that one shared xUnit class fixture starts for the whole test class. Each test builds a
 * TestGame aimed at that server's endpoint, with its token file in a fresh temporary folder that
 * is deleted after the test. Failure cases use either a loopback port with nothing listening or a
 * handler that returns one fixed reply, so those requests never reach the script. The assertions
 * check the returned records, the exception's Unauthorized and Transient flags, and what the
 * service keeps in LastProgress and LastError.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Companion.Launcher.Core;
using Companion.Launcher.RetroAchievements;
using Xunit;

namespace Companion.Tests;

/// <summary>The achievements stand-in (stubs/achievements_server.py), started on a free loopback port.</summary>
public sealed class AchievementsServer : IDisposable
{
    /// <summary>
    /// Owned by the fixture alone: Dispose kills it, waits for it and releases it.
    /// </summary>
    private readonly Process process;

    public AchievementsServer()
    {
        // The path starts from this source file's compile-time location, so stubs/ is found in the
        // source tree whatever folder the tests run from.
        var script = Path.Combine(Path.GetDirectoryName(Source())!, "..", "stubs", "achievements_server.py");
        // Both output streams are redirected: the first standard output line is read below as the
        // endpoint, and standard error is drained asynchronously.
        process = Process.Start(new ProcessStartInfo("python3", $"\"{Path.GetFullPath(script)}\" 0")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        // Nothing else reads standard error, so this asynchronous read keeps the script from
        // stalling on a full error pipe.
        process.BeginErrorReadLine();
        // ReadLine blocks until the script prints its first line. A null means the output closed
        // before any address was printed, and that becomes an InvalidOperationException. The line
        // must parse as an absolute Uri.
        Endpoint = new(process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("The achievements stand-in did not start."));
    }

    public Uri Endpoint { get; }

    /// <summary>
    /// CallerFilePath is filled in at compile time, so calling this with no argument gives this
    /// test file's own path.
    /// </summary>
    private static string Source([CallerFilePath] string path = "") => path;

    public void Dispose()
    {
        // The process is killed and waited on before it is disposed, so it has ended before its
        // handle is released.
        process.Kill();
        process.WaitForExit();
        process.Dispose();
    }
}

/// <summary>
/// IClassFixture shares one server across every test in the class. xUnit creates a new instance for
/// each test, so IDisposable removes that test's own folder.
/// </summary>
public sealed class AchievementsTests(AchievementsServer server) : IClassFixture<AchievementsServer>, IDisposable
{
    /// <summary>
    /// A 32-character hex hash. The refresh test also sends its upper-case form and an all-f string
    /// of the same length.
    /// </summary>
    private const string Hash = "0123456789abcdef0123456789abcdef";
    private static readonly ProfileDescriptor Profile = new("main", "Main", "usa");
    private readonly string folder = Directory.CreateTempSubdirectory("achievements-tests-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Reference and Blocked can be set, so a test can change what GameFor and BlockedReason return
    /// between calls on the same service. Both methods ignore the profile and the values.
    /// </summary>
    private sealed class TestGame(string folder) : IRetroAchievementsGame
    {
        public string RaClientName => "CompanionTests";
        public RaGameReference? Reference { get; set; } = new("Sample Quest", null, Hash);
        public string? Blocked { get; set; }
        public bool HardcoreSupported => true;
        public string? HardcoreOptionId => "retroachievements.hardcore";
        public HttpMessageHandler? RaHttpHandler { get; init; }
        public Uri? RaEndpoint { get; init; }
        public string TokenPath => Path.Combine(folder, "retroachievements.token");
        /// <summary>
        /// Each call makes a new store on the same path, so a test can write credentials behind the
        /// service's back.
        /// </summary>
        public IRaCredentialStore CredentialStore(ProfileDescriptor profile) => new TokenFileStore(TokenPath);
        public RaGameReference? GameFor(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values) => Reference;
        public string? BlockedReason(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values) => Blocked;
    }

    /// <summary>Answers every request with one fixed status and body, as a broken proxy would.</summary>
    private sealed class Reply(HttpStatusCode status, string body) : HttpMessageHandler
    {
        /// <summary>
        /// Ignores the request. It is used by a client that is given this handler instead of an
        /// endpoint.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
    }

    /// <summary>
    /// Aims at the fixture's server and leaves RaHttpHandler null.
    /// </summary>
    private TestGame Game() => new(folder) { RaEndpoint = server.Endpoint };

    /// <summary>
    /// Builds the two switches the service reads. Hardcore is off unless it is asked for.
    /// </summary>
    private static Dictionary<string, JsonElement> Values(bool enabled, bool hardcore = false) => new()
    {
        ["retroachievements.enabled"] = OptionValue.From(enabled),
        ["retroachievements.hardcore"] = OptionValue.From(hardcore),
    };

    [Fact]
    public async Task SignInSavesTheTokenFileAndSignOutRemovesIt()
    {
        var game = Game();
        using var service = new RetroAchievementsService(game);
        Assert.Null(service.Account(Profile));

        // The name is typed in lower case with spaces around it, and the sign-in still succeeds.
        var account = await service.SignInAsync(Profile, " tester ", "secret pass");
        // The server's spelling of the name is kept, and the scores come from the account's unlocks.
        Assert.Equal(new RaAccount("Tester", "tok3n-Tester-1", 5, 10), account);
        // Account returns only the stored name and token, not the scores.
        var stored = service.Account(Profile);
        Assert.Equal(new RaCredentials("Tester", "tok3n-Tester-1"), stored);

        // A separate client checks the stored token directly with the server and must get back the
        // same account, so the token on disk is one the server accepts.
        using var client = new RetroAchievementsClient("CompanionTests", "1.0", endpoint: server.Endpoint);
        Assert.Equal(account, await client.VerifyTokenAsync(stored!));

        // SignOut deletes the token file, not just its contents.
        service.SignOut(Profile);
        Assert.False(File.Exists(game.TokenPath));
        Assert.Null(service.Account(Profile));
    }

    [Fact]
    public async Task WrongPasswordIsUnauthorizedAndLeavesTheStoreUntouched()
    {
        var game = Game();
        // Saves an earlier token through the same store the service uses, then takes a copy of the
        // file's bytes so the test can show that the failed sign-in wrote nothing.
        game.CredentialStore(Profile).Save(new("Tester", "earlier-token"));
        var before = File.ReadAllBytes(game.TokenPath);
        using var service = new RetroAchievementsService(game);

        // The server's refusal text comes through word for word. Unauthorized set and Transient
        // clear mark it as a failure that a retry would not fix.
        var refused = await Assert.ThrowsAsync<RetroAchievementsException>(() => service.SignInAsync(Profile, "Tester", "wrong"));
        Assert.Equal("Invalid user/password combination. Please try again.", refused.Message);
        Assert.True(refused.Unauthorized);
        Assert.False(refused.Transient);
        Assert.Equal(before, File.ReadAllBytes(game.TokenPath));

        // An empty password is refused before any request.
        var empty = await Assert.ThrowsAsync<RetroAchievementsException>(() => service.SignInAsync(Profile, "Tester", ""));
        Assert.True(empty.Unauthorized);
        // The earlier credentials survive both refusals.
        Assert.Equal(new RaCredentials("Tester", "earlier-token"), service.Account(Profile));
    }

    [Fact]
    public async Task RefreshResolvesTheHashAndReadsBothUnlockLevels()
    {
        var game = Game();
        // Using the upper-case hash shows that the lookup still finds it.
        game.Reference = new("Sample Quest", null, Hash.ToUpperInvariant());
        using var service = new RetroAchievementsService(game);
        await service.SignInAsync(Profile, "Tester", "secret pass");

        // Values(true) turns achievements on. The hash resolves to game 909, and the account's
        // unlocks are read for it.
        var progress = await service.RefreshAsync(Profile, Values(true));
        Assert.NotNull(progress);
        Assert.Equal((909, "Sample Quest"), (progress!.GameId, progress.Title));
        // Record equality compares every field, so both the order and each flag of all four
        // entries must match.
        Assert.Equal(
            [new RaAchievement(9001, "First Steps", "Leave the first town.", 5, "90001", true, true, true),
             new RaAchievement(9002, "Boss Down", "Beat the first boss.", 10, "90002", true, true, false),
             new RaAchievement(9003, "Treasure Hunter", "Open every chest.", 25, "90003", true, false, false),
             new RaAchievement(9004, "Work in Progress", "Not yet reviewed.", 1, "90004", false, false, false)],
            progress.Achievements);

        // An unknown hash resolves to 0: refused by name, and the last progress stays.
        game.Reference = new("Sample Quest", null, new string('f', 32));
        // The refresh throws but keeps the previous result, so a failed refresh does not clear
        // what is already shown.
        var unknown = await Assert.ThrowsAsync<RetroAchievementsException>(() => service.RefreshAsync(Profile, Values(true)));
        Assert.StartsWith("RetroAchievements does not recognise this copy of Sample Quest.", unknown.Message);
        Assert.Same(progress, service.LastProgress);

        // Content with no set clears it without an error.
        game.Reference = null;
        // With no reference, both the result and LastProgress become null.
        Assert.Null(await service.RefreshAsync(Profile, Values(true)));
        Assert.Null(service.LastProgress);
    }

    [Fact]
    public async Task RefreshNeedsASignInTheServerStillHonours()
    {
        var game = Game();
        using var service = new RetroAchievementsService(game);
        // With no credentials stored, the refresh is refused as unauthorized.
        var missing = await Assert.ThrowsAsync<RetroAchievementsException>(() => service.RefreshAsync(Profile, Values(true)));
        Assert.True(missing.Unauthorized);

        game.CredentialStore(Profile).Save(new("Tester", "revoked-token"));
        // A token the server rejects raises the same flag. The server's message goes into
        // LastError, and no progress is kept.
        var revoked = await Assert.ThrowsAsync<RetroAchievementsException>(() => service.RefreshAsync(Profile, Values(true)));
        Assert.True(revoked.Unauthorized);
        Assert.Equal("Invalid user/token combination.", service.LastError);
        Assert.Null(service.LastProgress);
    }

    [Fact]
    public async Task UnreachableServerAndServerFailuresAreTransient()
    {
        // Port 0 lets the operating system pick a free port. Stopping the listener straight away
        // leaves that port with nothing listening, so the login below cannot connect.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using (var client = new RetroAchievementsClient("CompanionTests", "1.0", endpoint: new($"http://127.0.0.1:{port}/dorequest.php")))
        {
            var unreachable = await Assert.ThrowsAsync<RetroAchievementsException>(() => client.LoginAsync("Tester", "secret pass"));
            Assert.True(unreachable.Transient);
            Assert.False(unreachable.Unauthorized);
        }

        // Each call builds a client over a new Reply handler, and both are disposed once the
        // assertion returns.
        async Task<RetroAchievementsException> Failure(HttpStatusCode status)
        {
            using var handler = new Reply(status, "<html>Service Unavailable</html>");
            using var client = new RetroAchievementsClient("CompanionTests", "1.0", handler);
            return await Assert.ThrowsAsync<RetroAchievementsException>(() => client.ResolveHashAsync(Hash));
        }
        // A 503 with an HTML body is reported by its status code and marked transient, so a caller
        // may retry.
        var unavailable = await Failure(HttpStatusCode.ServiceUnavailable);
        Assert.Equal("RetroAchievements answered with HTTP 503.", unavailable.Message);
        Assert.True(unavailable.Transient);
        // The same page with a success status is not worth retrying.
        var garbled = await Failure(HttpStatusCode.OK);
        // A 200 whose body is not a reply the client can read is treated as a permanent failure.
        Assert.Equal("RetroAchievements sent a reply this launcher does not understand.", garbled.Message);
        Assert.False(garbled.Transient);
    }

    [Fact]
    public void SessionSummaryGivesOneLinePerState()
    {
        var game = Game();
        using var service = new RetroAchievementsService(game);
        string Summary(bool enabled, bool hardcore = false) => service.SessionSummary(Profile, Values(enabled, hardcore));

        // With a token on file, the next three lines change only the enabled and hardcore
        // switches.
        game.CredentialStore(Profile).Save(new("Tester", "tok3n-Tester-1"));
        // Off wins even when hardcore is set.
        Assert.Equal("RetroAchievements is off for this game.", Summary(false, true));
        Assert.Equal("Casual mode: unlocks count as softcore.", Summary(true));
        Assert.Equal("Hardcore: unlocks count toward Hardcore points; save states and cheats are refused by the game.", Summary(true, true));

        // A non-null BlockedReason is returned as the summary itself.
        game.Blocked = "A cheat is on";
        Assert.Equal("A cheat is on", Summary(true));
        game.Blocked = null;

        const string signedOut = "RetroAchievements is on, but you are not signed in. The game will run without it.";
        // A damaged token file reads as signed out, with its reason kept.
        File.WriteAllText(game.TokenPath, "user=Tester\n");
        Assert.Equal(signedOut, Summary(true));
        Assert.Contains("is damaged", service.LastError);
        // A missing token file gives the same summary as a damaged one.
        File.Delete(game.TokenPath);
        Assert.Equal(signedOut, Summary(true));

        // The token file is gone, yet the no-set message is still expected, so the check for
        // content without a set comes before the sign-in check.
        game.Reference = null;
        Assert.Equal("This profile's content has no RetroAchievements set, so unlocks stay off.", Summary(true));
    }
}
