using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Companion.Launcher.RetroAchievements;

/// <summary>
/// Client for the RetroAchievements web API.
///
/// Every request identifies itself with a User-Agent naming this launcher and its version.
/// All requests are form-encoded POSTs, so a password never travels in a URL.
/// </summary>
public sealed class RetroAchievementsClient : IDisposable
{
    /// <summary>The API endpoint.</summary>
    public static readonly Uri DefaultEndpoint = new("https://retroachievements.org/dorequest.php");

    /// <summary>Where players create an account. Opening a web page is not a data request.</summary>
    public static readonly Uri SignUpPage = new("https://retroachievements.org/");

    private readonly HttpClient http;
    private readonly Uri endpoint;

    /// <param name="clientName">
    /// The launcher's short software name, e.g. "CompanionLauncher". It flows into the User-Agent string.
    /// </param>
    public RetroAchievementsClient(string clientName, string? clientVersion = null,
                                   HttpMessageHandler? handler = null, Uri? endpoint = null)
    {
        // Limited to letters, digits, '.', '_' and '-' (1 to 64 characters) so the name parses as
        // a User-Agent product token when passed to ParseAdd.
        if (!Regex.IsMatch(clientName, @"^[A-Za-z0-9._-]{1,64}$"))
            throw new ArgumentException("Use a simple product name for the RetroAchievements client.", nameof(clientName));
        this.endpoint = endpoint ?? DefaultEndpoint;
        // Plain HTTP is allowed only for loopback endpoints, such as a local fixture server. Any
        // other endpoint must use HTTPS because passwords and tokens are posted to it.
        if (this.endpoint.Scheme != Uri.UriSchemeHttps && !this.endpoint.IsLoopback)
            throw new ArgumentException("RetroAchievements requests must use HTTPS.", nameof(endpoint));
        // With disposeHandler false, a handler supplied by the caller stays usable after this
        // client is disposed, and the caller remains responsible for disposing it.
        http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        http.Timeout = TimeSpan.FromSeconds(20);
        // Falls back to the entry assembly's three-part version, e.g. "2.1.0". If no version is
        // available, it uses "0".
        var version = clientVersion ?? System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0";
        var library = typeof(RetroAchievementsClient).Assembly.GetName().Version?.ToString(3) ?? "0";
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"{clientName}/{version}");
        // Brackets in the OS description become spaces, so a stray '(' or ')' cannot unbalance the
        // User-Agent comment.
        http.DefaultRequestHeaders.UserAgent.ParseAdd("(" + RuntimeInformation.OSDescription
            .Replace('(', ' ').Replace(')', ' ').Trim() + ")");
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"CompanionLauncher/{library}");
    }

    /// <summary>Signs in with the account password. The returned token replaces it from then on.</summary>
    public async Task<RaAccount> LoginAsync(string user, string password, CancellationToken cancel = default)
    {
        // The password is not trimmed or whitespace-checked, so leading and trailing spaces are
        // kept as part of it. Only the user name is trimmed.
        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrEmpty(password))
            throw new RetroAchievementsException("Enter your RetroAchievements user name and password.", false, true);
        using var reply = await PostAsync(new() { ["r"] = "login2", ["u"] = user.Trim(), ["p"] = password }, cancel);
        return ParseLogin(reply);
    }

    /// <summary>Checks a stored token is still honoured, renewing it with the server's reply.</summary>
    public async Task<RaAccount> VerifyTokenAsync(RaCredentials credentials, CancellationToken cancel = default)
    {
        using var reply = await PostAsync(new() { ["r"] = "login2", ["u"] = credentials.User, ["t"] = credentials.Token }, cancel);
        return ParseLogin(reply);
    }

    /// <summary>
    /// Asks the server for the game ID that belongs to a content hash; 0 when the hash is unknown.
    /// </summary>
    public async Task<int> ResolveHashAsync(string hash, CancellationToken cancel = default)
    {
        // Lower-cased so a hash gives the same lookup whatever case the caller produced.
        using var reply = await PostAsync(new() { ["r"] = "gameid", ["m"] = hash.ToLowerInvariant() }, cancel);
        // A missing or non-integer GameID reads as 0, the same as an unknown hash.
        return reply.RootElement.TryGetProperty("GameID", out var value) && value.TryGetInt32(out var id) ? id : 0;
    }

    /// <summary>
    /// Loads the achievement definitions for a game plus the player's own unlocks at both levels.
    /// </summary>
    public async Task<RaGameProgress> FetchProgressAsync(RaCredentials credentials, int gameId, CancellationToken cancel = default)
    {
        if (gameId <= 0) throw new ArgumentOutOfRangeException(nameof(gameId));

        // The definitions and both unlock lists are fetched one after another. If any of the three
        // requests fails, the exception propagates and no progress is returned.
        using var patch = await PostAsync(new()
        {
            ["r"] = "patch", ["u"] = credentials.User, ["t"] = credentials.Token, ["g"] = gameId.ToString(),
        }, cancel);

        var softcore = await UnlocksAsync(credentials, gameId, false, cancel);
        var hardcore = await UnlocksAsync(credentials, gameId, true, cancel);

        var data = patch.RootElement.GetProperty("PatchData");
        var achievements = new List<RaAchievement>();
        if (data.TryGetProperty("Achievements", out var set) && set.ValueKind == JsonValueKind.Array)
            foreach (var definition in set.EnumerateArray())
            {
                var id = definition.GetProperty("ID").GetInt32();
                achievements.Add(new(id, String(definition, "Title"), String(definition, "Description"),
                    Int(definition, "Points"), String(definition, "BadgeName"),
                    Int(definition, "Flags") is 3, softcore.Contains(id), hardcore.Contains(id)));
            }
        return new(gameId, String(data, "Title"), achievements);
    }

    private async Task<HashSet<int>> UnlocksAsync(RaCredentials credentials, int gameId, bool hardcore, CancellationToken cancel)
    {
        using var reply = await PostAsync(new()
        {
            ["r"] = "unlocks", ["u"] = credentials.User, ["t"] = credentials.Token,
            ["g"] = gameId.ToString(), ["h"] = hardcore ? "1" : "0",
        }, cancel);
        // Duplicate ids collapse, non-integer entries are skipped, and a missing list means no
        // unlocks.
        var result = new HashSet<int>();
        if (reply.RootElement.TryGetProperty("UserUnlocks", out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var item in list.EnumerateArray())
                if (item.TryGetInt32(out var id)) result.Add(id);
        return result;
    }

    /// <summary>Posts a form and parses the JSON reply, translating failures into RetroAchievementsException.</summary>
    private async Task<JsonDocument> PostAsync(Dictionary<string, string> form, CancellationToken cancel)
    {
        HttpResponseMessage response;
        try
        {
            response = await http.PostAsync(endpoint, new FormUrlEncodedContent(form), cancel);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            throw new RetroAchievementsException("RetroAchievements could not be reached. Check your connection and try again.", transient: true, inner: exception);
        }
        using (response)
        {
            // The whole body is read before the size check. The limit is 8 * 1024 * 1024 =
            // 8,388,608 bytes.
            var bytes = await response.Content.ReadAsByteArrayAsync(cancel);
            if (bytes.Length > 8 * 1024 * 1024)
                throw new RetroAchievementsException("RetroAchievements sent an unexpectedly large reply.");

            JsonDocument document;
            // Parsed from a stream: under Mono, System.Text.Json's span overloads are not callable from here.
            try { document = JsonDocument.Parse(new MemoryStream(bytes)); }
            catch (JsonException exception)
            {
                // For a body that is not JSON, only a 5xx status marks the failure as transient.
                throw new RetroAchievementsException(
                    response.IsSuccessStatusCode ? "RetroAchievements sent a reply this launcher does not understand."
                                                 : $"RetroAchievements answered with HTTP {(int)response.StatusCode}.",
                    transient: (int)response.StatusCode >= 500, inner: exception);
            }

            // The reply is read before the status code, so a JSON error message is shown as it stands.
            var root = document.RootElement;
            // Only a JSON true counts as success. A missing, false or string "true" value fails
            // the request, even with HTTP 200.
            var declared = root.ValueKind == JsonValueKind.Object
                           && root.TryGetProperty("Success", out var successful)
                           && successful.ValueKind == JsonValueKind.True;
            if (!declared)
            {
                var message = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("Error", out var error) && error.ValueKind == JsonValueKind.String
                    ? error.GetString()!
                    : $"RetroAchievements refused the request (HTTP {(int)response.StatusCode}).";
                var unauthorized = response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
                                   || (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("Code", out var kind)
                                       && kind.GetString() is "invalid_credentials" or "expired_token" or "access_denied");
                // The caller never receives this document, so it is disposed here before throwing.
                document.Dispose();
                throw new RetroAchievementsException(message, unauthorized: unauthorized);
            }
            // The caller owns the returned document and must dispose it.
            return document;
        }
    }

    private static RaAccount ParseLogin(JsonDocument document)
    {
        // ParseLogin takes ownership of the reply and always disposes it.
        using (document)
        {
            var root = document.RootElement;
            var user = String(root, "User");
            var token = String(root, "Token");
            // Checked before anything is stored.
            if (!IsSafeField(user) || !IsSafeField(token))
                throw new RetroAchievementsException("RetroAchievements did not return a usable sign-in token.");
            // Missing or non-numeric scores read as 0.
            return new(user, token, Int(root, "Score"), Int(root, "SoftcoreScore"));
        }
    }

    /// <summary>Rule for user names and tokens: 1-512 printable ASCII characters, no spaces and no '='.</summary>
    internal static bool IsSafeField(string value)
        => value.Length is > 0 and <= 512 && value.All(character => character > ' ' && character != '=' && character < 127);

    /// <summary>
    /// A missing or non-string field becomes "", which IsSafeField rejects.
    /// </summary>
    private static string String(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

    /// <summary>
    /// Gives 0 for a missing field, a non-number, or a number that does not fit in an Int32, such
    /// as 1.5.
    /// </summary>
    private static int Int(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number : 0;

    public void Dispose() => http.Dispose();
}
