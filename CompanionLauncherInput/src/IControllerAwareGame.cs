using Companion.Launcher.Core;

namespace Companion.Launcher.Input;

/// <summary>The runtime capabilities a game bridge advertises to the controller dialog.</summary>
public sealed record ControllerRuntimeFeatures(
    bool Vibration = false,
    bool StickShaping = true,
    bool StickInversion = false,
    bool Sensitivity = false,
    bool SwapSticks = false,
    bool TriggerDeadzone = false,
    bool PerDeviceProfiles = true);

/// <summary>The declaration a game bridge makes for the controller dialog: its input actions,
/// configuration path, import and export, and runtime features.</summary>
public interface IControllerAwareGame
{
    /// <summary>
    /// Actions listed here are the ones written and edited for this game.
    /// </summary>
    IReadOnlyList<InputActionDefinition> InputActions { get; }
    string ControllerConfigurationPath(ProfileDescriptor profile);

    /// <summary>Maximum seats the game has. Default 1; multi-player games override.</summary>
    int MaxPlayers => 1;

    /// <summary>Export-only bridges return null.</summary>
    ControllerConfiguration? ImportExisting(ProfileDescriptor profile) => null;

    /// <summary>Directories to search for SDL3. Default none.</summary>
    IEnumerable<string> Sdl3SearchDirectories => [];

    /// <summary>
    /// This member has no default, so every bridge must implement export. Import is optional.
    /// </summary>
    void ExportToRuntime(ProfileDescriptor profile, ControllerConfiguration configuration);

    /// <summary>What the runtime can do. The default claims only stick shaping and per-device profiles.</summary>
    ControllerRuntimeFeatures RuntimeFeatures => new();
}
