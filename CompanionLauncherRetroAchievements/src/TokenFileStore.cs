using System.Text;
using Companion.Launcher.Core;

namespace Companion.Launcher.RetroAchievements;

/// <summary>
/// The sign-in kept as a small text file of two lines, "user=NAME" and "token=TOKEN". Neither field
/// may hold a space or '=' (see RetroAchievementsClient.IsSafeField), so the file needs no quoting.
/// </summary>
public sealed class TokenFileStore(string path) : IRaCredentialStore
{
    public string Description => "the token file " + path;

    public RaCredentials? Load()
    {
        if (!File.Exists(path)) return null;
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in File.ReadAllLines(path))
        {
            var separator = line.IndexOf('=');
            if (separator > 0) fields[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
        }
        if (!fields.TryGetValue("user", out var user) || !fields.TryGetValue("token", out var token)
            || !RetroAchievementsClient.IsSafeField(user) || !RetroAchievementsClient.IsSafeField(token))
            throw new InvalidDataException($"The RetroAchievements token file {path} is damaged. Sign in again.");
        return new(user, token);
    }

    /// <summary>Written to a temporary file first, then moved over the old one.</summary>
    public void Save(RaCredentials credentials) =>
        new NativeFileStore(path).Write(Encoding.UTF8.GetBytes($"user={credentials.User}\ntoken={credentials.Token}\n"), null);

    public void Clear() => File.Delete(path);
}
