/*
 * Translates between a twelve-entry, comma-separated controls string and per-action binding lists,
 * with each position tied to one SNES button by SnesOrder. The Names table handles parsing,
 * case-insensitively and with aliases, and the Name switch handles formatting. SnesActions and
 * SnesActionIds define the twelve actions in that same order, and Deadzone turns the left stick's
 * inner deadzone into an integer scale.
 */
using System.Linq;

namespace Companion.Launcher.Input;

/// <summary>Converts between controller bindings and the snesrecomp gamepad map's button names.
/// SNES A and B sit on the pad's East and South buttons.</summary>
public static class SnesRecompGamepadMap
{
    /// <summary>
    /// Position i in a controls string belongs to SnesOrder[i]. In DefaultControls, position 6 (a)
    /// is B, which Names maps to East, and position 7 (b) is A, which maps to South.
    /// </summary>
    public static readonly string[] SnesOrder =
        ["up", "down", "left", "right", "select", "start", "a", "b", "x", "y", "l", "r"];
    public const string DefaultControls = "DpadUp, DpadDown, DpadLeft, DpadRight, Back, Start, B, A, Y, X, L1, R1";

    /// <summary>
    /// Parsing is case-insensitive, and L1/Lb and R1/Rb both name the same shoulder. Supports
    /// checks the values here, so a control absent from this table fails Supports and makes Name
    /// throw.
    /// </summary>
    private static readonly Dictionary<string, PhysicalControl> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["A"] = PhysicalControl.South, ["B"] = PhysicalControl.East, ["X"] = PhysicalControl.West,
        ["Y"] = PhysicalControl.North, ["Back"] = PhysicalControl.Back, ["Guide"] = PhysicalControl.Guide,
        ["Start"] = PhysicalControl.Start, ["L3"] = PhysicalControl.LeftStickPress, ["R3"] = PhysicalControl.RightStickPress,
        ["L1"] = PhysicalControl.LeftShoulder, ["Lb"] = PhysicalControl.LeftShoulder,
        ["R1"] = PhysicalControl.RightShoulder, ["Rb"] = PhysicalControl.RightShoulder,
        ["L2"] = PhysicalControl.LeftTrigger, ["R2"] = PhysicalControl.RightTrigger,
        ["DpadUp"] = PhysicalControl.DpadUp, ["DpadDown"] = PhysicalControl.DpadDown,
        ["DpadLeft"] = PhysicalControl.DpadLeft, ["DpadRight"] = PhysicalControl.DpadRight
    };

    /// <summary>
    /// Inverse of Names. shoulderAsLb only chooses between the Lb and L1 spellings, which both
    /// parse back to the same shoulder. Any control without a case throws NotSupportedException.
    /// </summary>
    public static string Name(PhysicalControl control, bool shoulderAsLb = false) => control switch
    {
        PhysicalControl.South => "A", PhysicalControl.East => "B", PhysicalControl.West => "X", PhysicalControl.North => "Y",
        PhysicalControl.Back => "Back", PhysicalControl.Guide => "Guide", PhysicalControl.Start => "Start",
        PhysicalControl.LeftStickPress => "L3", PhysicalControl.RightStickPress => "R3",
        PhysicalControl.LeftShoulder => shoulderAsLb ? "Lb" : "L1",
        PhysicalControl.RightShoulder => shoulderAsLb ? "Rb" : "R1",
        PhysicalControl.LeftTrigger => "L2", PhysicalControl.RightTrigger => "R2",
        PhysicalControl.DpadUp => "DpadUp", PhysicalControl.DpadDown => "DpadDown",
        PhysicalControl.DpadLeft => "DpadLeft", PhysicalControl.DpadRight => "DpadRight",
        _ => throw new NotSupportedException($"The snesrecomp pad map has no name for {PhysicalControls.PositionName(control)}.")
    };

    /// <summary>Whether the snesrecomp map has a name for this control.</summary>
    public static bool Supports(PhysicalControl control) => Names.ContainsValue(control);

    /// <summary>
    /// Splits on '+', trims and drops empty pieces, so "Back + Start" gives two names and "A+"
    /// gives one. Zero pieces, more than two, or any unknown name throws FormatException. With two
    /// names the first is the modifier, matching the modifier-first order used by Format.
    /// </summary>
    public static PadBinding ParseBinding(string text)
    {
        var parts = text.Split('+').Select(part => part.Trim()).Where(part => part.Length > 0).ToArray();
        if (parts.Length is < 1 or > 2 || parts.Any(part => !Names.ContainsKey(part)))
            throw new FormatException($"Unknown pad name: {text}");
        return parts.Length == 2 ? new PadBinding(Names[parts[1]], Names[parts[0]]) : new PadBinding(Names[parts[0]]);
    }

    public static string Format(PadBinding binding, bool shoulderAsLb = false) => binding.Modifier is { } modifier
            ? $"{Name(modifier, shoulderAsLb)}+{Name(binding.Control, shoulderAsLb)}"
            : Name(binding.Control, shoulderAsLb);

    /// <summary>
    /// Both lists must have exactly twelve entries. An empty or "None" token gives an action with
    /// no bindings, and any other token gives one binding in PadBinding's string form. A bad token
    /// throws from ParseBinding, and a repeated action ID keeps the later position's value.
    /// </summary>
    public static Dictionary<string, List<string>> Read(string controls, IReadOnlyList<string> actionIds)
    {
        if (actionIds.Count != 12) throw new ArgumentException("Twelve action IDs are required, in snesrecomp order.", nameof(actionIds));
        var tokens = controls.Split(',').Select(token => token.Trim()).ToArray();
        if (tokens.Length != 12) throw new FormatException("[GamepadMap] Controls must list twelve pad buttons.");
        var result = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        for (var index = 0; index < 12; index++)
            result[actionIds[index]] = tokens[index].Length == 0 || tokens[index].Equals("None", StringComparison.OrdinalIgnoreCase)
                ? []
                : [ParseBinding(tokens[index]).ToString()];
        return result;
    }

    /// <summary>
    /// Only each action's first binding is written, and an action without one is written as None,
    /// which Read turns back into an empty list. A control with no pad name makes Format throw.
    /// </summary>
    public static string Write(ControllerProfile profile, IReadOnlyList<string> actionIds, bool shoulderAsLb = false)
    {
        if (actionIds.Count != 12) throw new ArgumentException("Twelve action IDs are required, in snesrecomp order.", nameof(actionIds));
        return string.Join(", ", actionIds.Select(id => profile.BindingsFor(id).FirstOrDefault() is { } binding
            ? Format(binding, shoulderAsLb)
            : "None"));
    }

    /// <summary>
    /// Make and MakeFace differ only in the group they use, D-pad or Buttons. The face buttons
    /// follow the same East/South placement that DefaultControls encodes.
    /// </summary>
    public static IReadOnlyList<InputActionDefinition> SnesActions(string prefix = "snes.")
    {
        InputActionDefinition Make(string id, string label, PhysicalControl control) => new(
            prefix + id, label, "D-pad", [new PadBinding(control)], "SNES " + label, "gameplay", false, false, 1);
        InputActionDefinition MakeFace(string id, string label, PhysicalControl control) => new(
            prefix + id, label, "Buttons", [new PadBinding(control)], "SNES " + label, "gameplay", false, false, 1);
        return
        [
            Make("up", "Up", PhysicalControl.DpadUp), Make("down", "Down", PhysicalControl.DpadDown),
            Make("left", "Left", PhysicalControl.DpadLeft), Make("right", "Right", PhysicalControl.DpadRight),
            MakeFace("select", "Select", PhysicalControl.Back), MakeFace("start", "Start", PhysicalControl.Start),
            MakeFace("a", "A", PhysicalControl.East), MakeFace("b", "B", PhysicalControl.South),
            MakeFace("x", "X", PhysicalControl.North), MakeFace("y", "Y", PhysicalControl.West),
            MakeFace("l", "L", PhysicalControl.LeftShoulder), MakeFace("r", "R", PhysicalControl.RightShoulder)
        ];
    }

    /// <summary>
    /// These IDs follow SnesOrder, which is the order Read and Write require.
    /// </summary>
    public static IReadOnlyList<string> SnesActionIds(string prefix = "snes.") =>
        SnesOrder.Select(name => prefix + name).ToArray();

    /// <summary>
    /// The fraction is clamped to 0 through 0.9 before scaling by 32767. For example, 0.15 gives
    /// 4915, 0.95 is capped at 29490, and any negative value gives 0.
    /// </summary>
    public static int Deadzone(ControllerProfile profile) =>
        (int)Math.Round(Math.Clamp(profile.LeftStick.InnerDeadzone, 0, 0.9) * 32767);
}
