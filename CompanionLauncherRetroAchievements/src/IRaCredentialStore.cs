namespace Companion.Launcher.RetroAchievements;

/// <summary>Storage for the RetroAchievements sign-in.</summary>
public interface IRaCredentialStore
{
    /// <summary>
    /// Returns null when no sign-in is stored.
    /// </summary>
    RaCredentials? Load();
    /// <summary>
    /// Called only after a successful login.
    /// </summary>
    void Save(RaCredentials credentials);
    void Clear();
    string Description { get; }
}
