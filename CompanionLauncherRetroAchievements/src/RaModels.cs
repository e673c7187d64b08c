namespace Companion.Launcher.RetroAchievements;

/// <summary>A stored sign-in: the user name and the token that stands in for the password.</summary>
public sealed record RaCredentials(string User, string Token);

/// <summary>A successful login: the sign-in plus the account's hardcore and softcore points.</summary>
public sealed record RaAccount(string User, string Token, int Score, int SoftcoreScore);

/// <summary>
/// Which RetroAchievements game some content is: a known id, or a hash the server resolves to one.
/// </summary>
public sealed record RaGameReference(string Title, int? GameId, string? Hash);

/// <summary>A game's achievement set with the player's unlocks.</summary>
public sealed record RaGameProgress(int GameId, string Title, IReadOnlyList<RaAchievement> Achievements);

/// <summary>
/// One achievement. Official is false for unofficial ones; the two flags say at which levels the
/// player has unlocked it.
/// </summary>
public sealed record RaAchievement(int Id, string Title, string Description, int Points, string BadgeName,
                                   bool Official, bool UnlockedSoftcore, bool UnlockedHardcore);
