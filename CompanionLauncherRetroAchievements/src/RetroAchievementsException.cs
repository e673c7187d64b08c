namespace Companion.Launcher.RetroAchievements;

/// <summary>A RetroAchievements request failed; the message is fit to show the player.</summary>
public sealed class RetroAchievementsException(string message, bool transient = false, bool unauthorized = false,
                                               Exception? inner = null) : Exception(message, inner)
{
    /// <summary>Worth retrying later: the server could not be reached or failed on its side.</summary>
    public bool Transient { get; } = transient;

    /// <summary>The sign-in was refused, so the player must sign in again.</summary>
    public bool Unauthorized { get; } = unauthorized;
}
