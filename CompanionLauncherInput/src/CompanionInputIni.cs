/*
 * Serializes a controller configuration into the launcher's INI-style text and saves it through a
 * file store. Write emits a versioned [companion-input] header, then one [profile id] section per
 * profile and one [player seat] section per player. WriteFile reads the store's current revision
 * before writing the UTF-8 bytes.
 */
using System.Globalization;
using System.Text;
using Companion.Launcher.Core;

namespace Companion.Launcher.Input;

/// <summary>The versioned launcher-owned controller file. Section headers carry explicit
/// profile IDs and player seats.</summary>
public static class CompanionInputIni
{
    public const int Version = 1;

    public static string Write(ControllerConfiguration configuration, IReadOnlyList<InputActionDefinition> actions)
    {
        // Invariant culture keeps a dot as the decimal separator on any locale, and '0.###' keeps
        // at most three decimals and drops trailing zeros, so 0.12345 is written as 0.123 and 1.0
        // as 1.
        string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
        var text = new StringBuilder();
        text.Append("# Written by the Companion launcher. Edit controls in the launcher; manual edits are replaced on Apply.\n");
        text.Append("[companion-input]\nversion=").Append(Version).Append('\n');
        foreach (var profile in configuration.Profiles)
        {
            // A custom layout is written as its diagram name, falling back to generic when none is
            // set; any other layout is written unchanged.
            var diagram = profile.Layout == "custom" ? profile.CustomDiagramLayout ?? "generic" : profile.Layout;
            text.Append("\n[profile ").Append(profile.Id).Append("]\n");
            text.Append("name=").Append(Clean(profile.Name)).Append('\n');
            text.Append("device=").Append(profile.DeviceKey ?? "").Append('\n');
            text.Append("layout=").Append(diagram).Append('\n');
            // Auto prompts are resolved from the diagram's own prompt style unless the diagram is
            // auto itself, so the file holds a concrete style wherever one is known.
            text.Append("prompts=").Append(profile.Prompts == PromptStyle.Auto
                ? diagram == "auto" ? "auto" : ControllerLayouts.Get(diagram).Prompts.ToString().ToLowerInvariant()
                : profile.Prompts.ToString().ToLowerInvariant()).Append('\n');
            // Each stick becomes five comma-separated fields: inner deadzone, outer deadzone,
            // sensitivity, then X and Y inversion as 1 or 0.
            foreach (var (name, stick) in new[] { ("left", profile.LeftStick), ("right", profile.RightStick) })
                text.Append(name).Append("_stick=").Append(F(stick.InnerDeadzone)).Append(',').Append(F(stick.OuterDeadzone))
                    .Append(',').Append(F(stick.Sensitivity)).Append(',').Append(stick.InvertX ? 1 : 0).Append(',').Append(stick.InvertY ? 1 : 0).Append('\n');
            text.Append("swap_sticks=").Append(profile.SwapSticks ? 1 : 0).Append('\n');
            text.Append("triggers=").Append(F(profile.Triggers.Deadzone)).Append(',').Append(F(profile.Triggers.PressThreshold)).Append('\n');
            text.Append("vibration=").Append(profile.Vibration.Enabled ? profile.Vibration.Strength : 0).Append('\n');
            foreach (var action in actions)
                text.Append("action.").Append(action.Id).Append('=').Append(string.Join(",", profile.BindingsFor(action.Id))).Append('\n');
        }

        // Players are written in seat order, and a null device or profile is written as an empty
        // value.
        foreach (var player in configuration.Players.OrderBy(player => player.Seat))
            text.Append("\n[player ").Append(player.Seat).Append("]\ndevice=").Append(player.PreferredDeviceKey ?? "")
                .Append("\nprofile=").Append(player.ProfileId ?? "").Append('\n');
        return text.ToString();
    }

    public static void WriteFile(string path, ControllerConfiguration configuration, IReadOnlyList<InputActionDefinition> actions)
    {
        var store = new NativeFileStore(path);
        var revision = store.Read().Revision;
        store.Write(Encoding.UTF8.GetBytes(Write(configuration, actions)), revision);
    }

    /// <summary>
    /// Drops NUL, CR and LF so a name stays on its line; "Pad\n[player 1]" becomes "Pad[player 1]"
    /// instead of starting a new section.
    /// </summary>
    private static string Clean(string value) => new(value.Where(character => character is not '\0' and not '\n' and not '\r').ToArray());
}
