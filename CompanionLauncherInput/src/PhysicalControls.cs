/*
 * Describes the controls a game pad can report, sorts them into buttons, triggers and stick
 * directions by numeric range, and turns them into lowercase hyphenated tokens and back.
 * ControllerCapabilities decides which controls a given pad has. PadBinding uses the token helpers
 * to parse text such as "left-shoulder+south" into a lone control or a two-control chord, and to
 * write it back out in the same form. InputActionDefinition pairs a command's identity with its
 * default bindings. Every range check in this file depends on the enum's numeric layout.
 */
using System.Text.Json.Serialization;

namespace Companion.Launcher.Input;

/// <summary>The physical controls a pad reports.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<PhysicalControl>))]
public enum PhysicalControl
{
    /// <summary>
    /// The buttons are numbered from 0 upward in the order written. IsButton treats anything below
    /// LeftTrigger as a button, so any new button must stay below 100.
    /// </summary>
    South, East, West, North,
    Back, Guide, Start,
    LeftStickPress, RightStickPress,
    LeftShoulder, RightShoulder,
    DpadUp, DpadDown, DpadLeft, DpadRight,
    Misc1,
    RightPaddle1, LeftPaddle1, RightPaddle2, LeftPaddle2,
    Touchpad,
    /// <summary>
    /// RightTrigger is 101. The stick directions start at 110: the left ones are 110 to 113 and the
    /// right ones are 114 to 117. The range patterns in StickOf and Has depend on the four left
    /// directions coming directly before the four right ones.
    /// </summary>
    LeftTrigger = 100, RightTrigger,
    LeftStickUp = 110, LeftStickDown, LeftStickLeft, LeftStickRight,
    RightStickUp, RightStickDown, RightStickLeft, RightStickRight,
}

public static class PhysicalControls
{
    public static readonly PhysicalControl[] FaceButtons =
    [
        PhysicalControl.South, PhysicalControl.East, PhysicalControl.West, PhysicalControl.North
    ];

    public static readonly PhysicalControl[] Dpad =
    [
        PhysicalControl.DpadUp, PhysicalControl.DpadDown,
        PhysicalControl.DpadLeft, PhysicalControl.DpadRight
    ];

    /// <summary>
    /// Enum.GetValues returns the values sorted by numeric value. This field must stay above
    /// ByToken, because static initializers run in the order they are written, and ByToken reads
    /// All.
    /// </summary>
    public static readonly PhysicalControl[] All = Enum.GetValues<PhysicalControl>();

    /// <summary>
    /// Maps each value's token, ignoring case. ToDictionary throws if two values share a token, so
    /// Token must stay unique. Because this runs in the static initializer, a duplicate would make
    /// the whole class unusable.
    /// </summary>
    private static readonly Dictionary<string, PhysicalControl> ByToken =
        All.ToDictionary(Token, value => value, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Includes the d-pad, stick presses, paddles and Touchpad, since all of them are below 100.
    /// </summary>
    public static bool IsButton(PhysicalControl control)
        => control < PhysicalControl.LeftTrigger;
    public static bool IsTrigger(PhysicalControl control)
        => control is PhysicalControl.LeftTrigger or PhysicalControl.RightTrigger;
    /// <summary>
    /// Any value added above RightStickRight (117) would also count as a stick direction.
    /// </summary>
    public static bool IsStickDirection(PhysicalControl control)
        => control >= PhysicalControl.LeftStickUp;

    /// <summary>
    /// In these patterns "and" binds tighter than "or", so each arm matches its four directions or
    /// that stick's press. For example, LeftStickPress maps to Left, and either trigger maps to
    /// null.
    /// </summary>
    public static AnalogStick? StickOf(PhysicalControl control) => control switch
    {
        >= PhysicalControl.LeftStickUp and <= PhysicalControl.LeftStickRight or PhysicalControl.LeftStickPress
            => AnalogStick.Left,
        >= PhysicalControl.RightStickUp and <= PhysicalControl.RightStickRight or PhysicalControl.RightStickPress
            => AnalogStick.Right,
        _ => null
    };

    /// <summary>
    /// Compound names get explicit hyphenated tokens. Every other value falls back to its
    /// lowercased name, such as South becoming "south" and Misc1 becoming "misc1". A stick press
    /// reads "left-stick", which is different from the direction "left-stick-up".
    /// </summary>
    public static string Token(PhysicalControl control) => control switch
    {
        PhysicalControl.LeftStickPress => "left-stick",
        PhysicalControl.RightStickPress => "right-stick",
        PhysicalControl.LeftShoulder => "left-shoulder",
        PhysicalControl.RightShoulder => "right-shoulder",
        PhysicalControl.LeftTrigger => "left-trigger",
        PhysicalControl.RightTrigger => "right-trigger",
        PhysicalControl.DpadUp => "dpad-up",
        PhysicalControl.DpadDown => "dpad-down",
        PhysicalControl.DpadLeft => "dpad-left",
        PhysicalControl.DpadRight => "dpad-right",
        PhysicalControl.LeftStickUp => "left-stick-up",
        PhysicalControl.LeftStickDown => "left-stick-down",
        PhysicalControl.LeftStickLeft => "left-stick-left",
        PhysicalControl.LeftStickRight => "left-stick-right",
        PhysicalControl.RightStickUp => "right-stick-up",
        PhysicalControl.RightStickDown => "right-stick-down",
        PhysicalControl.RightStickLeft => "right-stick-left",
        PhysicalControl.RightStickRight => "right-stick-right",
        PhysicalControl.RightPaddle1 => "right-paddle-1",
        PhysicalControl.LeftPaddle1 => "left-paddle-1",
        PhysicalControl.RightPaddle2 => "right-paddle-2",
        PhysicalControl.LeftPaddle2 => "left-paddle-2",
        _ => control.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// Accepts only tokens, after trimming and ignoring case. " DPAD-UP " parses as DpadUp, but
    /// "DpadUp" and numeric strings fail. A null token throws from Trim.
    /// </summary>
    public static bool TryParse(string token, out PhysicalControl control)
        => ByToken.TryGetValue(token.Trim(), out control);

    /// <summary>Position words that hold for any generic pad.</summary>
    public static string PositionName(PhysicalControl control) => control switch
    {
        PhysicalControl.South => "Bottom face button",
        PhysicalControl.East => "Right face button",
        PhysicalControl.West => "Left face button",
        PhysicalControl.North => "Top face button",
        PhysicalControl.Back => "Left center button",
        PhysicalControl.Start => "Right center button",
        PhysicalControl.Guide => "Home button",
        PhysicalControl.LeftStickPress => "Left stick press",
        PhysicalControl.RightStickPress => "Right stick press",
        PhysicalControl.LeftShoulder => "Left shoulder",
        PhysicalControl.RightShoulder => "Right shoulder",
        PhysicalControl.LeftTrigger => "Left trigger",
        PhysicalControl.RightTrigger => "Right trigger",
        PhysicalControl.DpadUp => "D-pad up",
        PhysicalControl.DpadDown => "D-pad down",
        PhysicalControl.DpadLeft => "D-pad left",
        PhysicalControl.DpadRight => "D-pad right",
        PhysicalControl.Misc1 => "Extra center button",
        PhysicalControl.Touchpad => "Touchpad press",
        PhysicalControl.LeftPaddle1 => "Upper left rear button",
        PhysicalControl.LeftPaddle2 => "Lower left rear button",
        PhysicalControl.RightPaddle1 => "Upper right rear button",
        PhysicalControl.RightPaddle2 => "Lower right rear button",
        PhysicalControl.LeftStickUp => "Left stick up",
        PhysicalControl.LeftStickDown => "Left stick down",
        PhysicalControl.LeftStickLeft => "Left stick left",
        PhysicalControl.LeftStickRight => "Left stick right",
        PhysicalControl.RightStickUp => "Right stick up",
        PhysicalControl.RightStickDown => "Right stick down",
        PhysicalControl.RightStickLeft => "Right stick left",
        PhysicalControl.RightStickRight => "Right stick right",
        _ => control.ToString(),
    };
}

/// <summary>What a pad can actually report.</summary>
public sealed record ControllerCapabilities(
    bool LeftStick = true, bool RightStick = true,
    bool AnalogTriggers = true, bool DigitalTriggers = false,
    bool Guide = true, bool Misc1 = false, bool Touchpad = false,
    bool Paddles = false, bool StickPress = true, bool LowerPaddles = true)
{
    /// <summary>
    /// A stick press needs both its stick and StickPress. A trigger counts if it is either analog
    /// or digital. Lower paddles also need Paddles, so the default LowerPaddles = true enables
    /// nothing by itself. Face buttons, the d-pad, the shoulders, Back and Start fall to the final
    /// arm and are always present.
    /// </summary>
    public bool Has(PhysicalControl control) => control switch
    {
        PhysicalControl.LeftStickPress => LeftStick && StickPress,
        PhysicalControl.RightStickPress => RightStick && StickPress,
        >= PhysicalControl.LeftStickUp and <= PhysicalControl.LeftStickRight => LeftStick,
        >= PhysicalControl.RightStickUp and <= PhysicalControl.RightStickRight => RightStick,
        PhysicalControl.LeftTrigger or PhysicalControl.RightTrigger => AnalogTriggers || DigitalTriggers,
        PhysicalControl.Guide => Guide,
        PhysicalControl.Misc1 => Misc1,
        PhysicalControl.Touchpad => Touchpad,
        PhysicalControl.RightPaddle1 or PhysicalControl.LeftPaddle1 => Paddles,
        PhysicalControl.RightPaddle2 or PhysicalControl.LeftPaddle2 => Paddles && LowerPaddles,
        _ => true,
    };

    /// <summary>
    /// All ten flags are true here, so Has returns true for every control.
    /// </summary>
    public static ControllerCapabilities Everything { get; } = new(true, true, true, true, true, true, true, true, true, true);
}

/// <summary>One stroke a binding turns into: a lone control, or the two a chord presses together.</summary>
public sealed record PadBinding(PhysicalControl Control, PhysicalControl? Modifier = null)
{
    /// <summary>
    /// The modifier comes first. For example, PadBinding(South, LeftShoulder) prints
    /// "left-shoulder+south", which Parse reads back into the same binding.
    /// </summary>
    public override string ToString()
        => Modifier is { } first
            ? PhysicalControls.Token(first) + "+" + PhysicalControls.Token(Control)
            : PhysicalControls.Token(Control);

    public static PadBinding Parse(string text)
    {
        // Empty pieces are dropped, so "south+" gives one part and "a++b" gives two.
        var parts = text.Split('+').Select(part => part.Trim()).Where(part => part.Length > 0).ToArray();
        // Rejects blank text, more than two parts, or any unknown token, all before any value is
        // read. A null text throws when Split is called on it.
        if (parts.Length is < 1 or > 2 || !parts.All(part => PhysicalControls.TryParse(part, out _)))
            throw new FormatException("Unknown controller binding: " + text);
        // These parse results are ignored because the check above already proved every part is
        // valid. The last part is always the pressed control.
        PhysicalControls.TryParse(parts[^1], out var control);
        PhysicalControl? modifier = null;
        if (parts.Length == 2)
        {
            PhysicalControls.TryParse(parts[0], out var first);
            modifier = first;
        }
        // Rejects chords like "south+SOUTH". For a lone binding, the modifier is null, so this
        // lifted comparison is false.
        if (modifier == control)
            throw new FormatException("A chord needs two different controls.");
        return new PadBinding(control, modifier);
    }

    /// <summary>How this binding reads on <paramref name="layout"/>.</summary>
    public string Describe(ControllerLayout layout)
        => Modifier is { } held
            ? layout.Label(held) + " + " + layout.Label(Control)
            : layout.Label(Control);
}

/// <summary>A command's name and the defaults it ships with.</summary>
public sealed record InputActionDefinition(
    string Id,
    string Label,
    string Group,
    IReadOnlyList<PadBinding> Defaults,
    string? OriginalButton = null,
    string Context = "gameplay",
    bool AllowChord = false,
    bool Required = false,
    int MaximumBindings = 2);
