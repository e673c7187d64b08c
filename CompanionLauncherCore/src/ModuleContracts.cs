/*
 * Declares the contract a game module fulfils for the launcher: reading, validating and applying
 * settings per profile, checking readiness, running an async setup that reports progress and
 * honours cancellation, building a launch plan and reading achievements. It also defines the
 * option kinds and copier header rules the modules use.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Companion.Launcher.Core;

public interface IGameAdapter
{
    GameDefinition Definition { get; }
    IReadOnlyList<ProfileDescriptor> Profiles { get; }
    SettingsSnapshot ReadSettings(ProfileDescriptor profile);
    IReadOnlyList<string> ValidateCustom(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values);
    void ApplySettings(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values, string? expectedRevision);
    Readiness CheckReady(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values);
    Task SetupAsync(ProfileDescriptor profile, IProgress<OperationProgress> progress, CancellationToken cancellationToken);
    LaunchPlan BuildLaunchPlan(ProfileDescriptor profile, IReadOnlyDictionary<string, JsonElement> values, bool resume);
    AchievementSnapshot ReadAchievements(ProfileDescriptor profile);
}

/// <summary>
/// OptionValidation.ValidateValue checks values by this kind, and any value outside the listed
/// members fails. Text and FilePath are held to the same rule.
/// </summary>
public enum OptionKind
{
    Boolean,
    Integer,
    Choice,
    Text,
    FilePath,
}

public enum CopierHeaderRule
{
    None,
    Snes512,
    Ines16,
    PcEngine512,
}
