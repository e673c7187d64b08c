using System.Text.Json;
using Companion.Launcher.Core;

namespace Companion.Launcher.RetroAchievements;

/// <summary>
/// The contract each game profile implements to take part in RetroAchievements.
/// </summary>
public interface IRetroAchievementsGame
{
    /// <summary>Short software name for the User-Agent string.</summary>
    string RaClientName { get; }

    /// <summary>Where this profile keeps its own sign-in.</summary>
    IRaCredentialStore CredentialStore(ProfileDescriptor profile);

    /// <summary>Which RetroAchievements game this content is, or null when it has none.</summary>
    RaGameReference? GameFor(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values);

    /// <summary>Option id that switches RetroAchievements on for this launch.</summary>
    string EnabledOptionId => "retroachievements.enabled";

    /// <summary>Why unlocks are currently not recordable, or null when they are.</summary>
    string? BlockedReason(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values) => null;

    /// <summary>
    /// True when this profile can offer hardcore mode.
    /// </summary>
    bool HardcoreSupported => false;

    /// <summary>Option id that switches hardcore mode on for this launch, when supported.</summary>
    string? HardcoreOptionId => null;

    /// <summary>Handler for tests and fixtures; null for the real network.</summary>
    HttpMessageHandler? RaHttpHandler => null;

    /// <summary>Endpoint override for tests and fixtures; null for the default.</summary>
    Uri? RaEndpoint => null;
}

/// <summary>
/// Shared RetroAchievements logic for game profiles: the client, the sign-in, the progress refresh
/// and the session summary.
/// </summary>
public sealed class RetroAchievementsService : IDisposable
{
    private readonly IRetroAchievementsGame game;
    private readonly RetroAchievementsClient client;

    public RetroAchievementsService(IRetroAchievementsGame game)
    {
        this.game = game;
        // No version is passed, so the User-Agent uses the entry assembly's version.
        client = new(game.RaClientName, handler: game.RaHttpHandler, endpoint: game.RaEndpoint);
    }

    public IRetroAchievementsGame Game => game;

    public RaGameProgress? LastProgress { get; private set; }
    public string? LastError { get; private set; }

    public RaCredentials? Account(ProfileDescriptor profile)
    {
        // Only IO, access and data errors become null with LastError set. Any other exception
        // propagates.
        try { return game.CredentialStore(profile).Load(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        { LastError = exception.Message; return null; }
    }

    public async Task<RaAccount> SignInAsync(ProfileDescriptor profile, string user, string password, CancellationToken cancel = default)
    {
        // A failed login throws before Save, leaving any stored sign-in untouched.
        var account = await client.LoginAsync(user, password, cancel);
        game.CredentialStore(profile).Save(new(account.User, account.Token));
        LastError = null;
        return account;
    }

    public void SignOut(ProfileDescriptor profile)
    {
        // LastError is left as it was.
        game.CredentialStore(profile).Clear();
        LastProgress = null;
    }

    /// <summary>Downloads or refreshes the current game's definitions, reporting failure plainly.</summary>
    public async Task<RaGameProgress?> RefreshAsync(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values,
                                                    CancellationToken cancel = default)
    {
        // Only errors from loading the sign-in or downloading progress are recorded in LastError.
        // A rejected hash lookup or an unrecognised game throws without setting it.
        LastError = null;
        var account = Account(profile) ?? throw new RetroAchievementsException("Sign in to see your progress.", unauthorized: true);
        var reference = game.GameFor(profile, values);
        // Content with no achievement set is not an error. It clears the previous progress.
        if (reference is null) { LastProgress = null; return null; }

        // A known GameId takes precedence. The hash is sent only when there is no positive id and
        // the hash is non-empty.
        var gameId = reference.GameId ?? 0;
        if (gameId <= 0 && reference.Hash is { Length: > 0 } hash)
            gameId = await client.ResolveHashAsync(hash, cancel);
        if (gameId <= 0)
            throw new RetroAchievementsException($"RetroAchievements does not recognise this copy of {reference.Title}. Use the supported, unmodified ROM.");

        // On failure LastProgress keeps its previous value.
        try { LastProgress = await client.FetchProgressAsync(account, gameId, cancel); }
        catch (RetroAchievementsException exception) { LastError = exception.Message; throw; }
        return LastProgress;
    }

    /// <summary>Whether RetroAchievements is switched on for this launch at all.</summary>
    public bool IsEnabled(IReadOnlyDictionary<string, JsonElement> values) =>
        game.EnabledOptionId is { } option && values.TryGetValue(option, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>Whether this launch requests hardcore unlocking. False for profiles without support.</summary>
    public bool IsHardcore(IReadOnlyDictionary<string, JsonElement> values) =>
        game.HardcoreSupported && game.HardcoreOptionId is { } option
        && values.TryGetValue(option, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>One reviewable line the profile can show before a launch.</summary>
    public string SessionSummary(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values)
    {
        // The order decides which single reason is shown. For example, a disabled option outranks
        // a missing sign-in.
        if (!IsEnabled(values)) return "RetroAchievements is off for this game.";
        if (game.GameFor(profile, values) is null)
            return "This profile's content has no RetroAchievements set, so unlocks stay off.";
        if (game.BlockedReason(profile, values) is { } blocked) return blocked;
        // Account may set LastError as a side effect when the store cannot be read.
        if (Account(profile) is null) return "RetroAchievements is on, but you are not signed in. The game will run without it.";
        // Also reached when the profile lacks hardcore support, even if the option is set.
        if (!IsHardcore(values)) return "Casual mode: unlocks count as softcore.";
        return "Hardcore: unlocks count toward Hardcore points; save states and cheats are refused by the game.";
    }

    public void Dispose() => client.Dispose();
}
