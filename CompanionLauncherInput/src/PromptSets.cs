/*
 * Turns a PhysicalControl into the text shown in prompts for a controller family, and turns symbol
 * labels into words for speech. A layout checks its own overrides first and then falls back to the
 * shared per-style sets. Within a style, labels come from its dictionary first and then from
 * common arrow, stick, paddle and touchpad labels, and as a last resort from the enum name.
 */
namespace Companion.Launcher.Input;

/// <summary>
/// Describes how one controller is presented: which prompt style and diagram it uses, what it can
/// do, and any per-control label changes.
/// </summary>
public sealed record ControllerLayout(
    string Id,
    string Title,
    PromptStyle Prompts,
    string DiagramId,
    ControllerCapabilities Capabilities,
    string? FallbackNote = null,
    IReadOnlyDictionary<PhysicalControl, string>? LabelOverrides = null)
{
    /// <summary>
    /// Reports a fallback whenever a note is present, whatever the note says.
    /// </summary>
    public bool IsFallback => FallbackNote is not null;

    /// <summary>
    /// An override wins even when the chosen style already has a label for that control. For
    /// example, an Xbox layout that overrides South shows the override instead of "A".
    /// </summary>
    public string Label(PhysicalControl control) =>
        LabelOverrides is not null && LabelOverrides.TryGetValue(control, out string? value)
            ? value
            : PromptSets.Label(Prompts, control);
}

public static class PromptSets
{
    /// <summary>
    /// Label indexes Sets[style] directly, so every style except Auto needs an entry here or
    /// the lookup throws. Controls left out of a set fall through to the shared arrow, stick and
    /// paddle labels.
    /// </summary>
    private static readonly Dictionary<PromptStyle, Dictionary<PhysicalControl, string>> Sets = new()
    {
        [PromptStyle.Xbox] = new()
        {
            [PhysicalControl.South] = "A", [PhysicalControl.East] = "B", [PhysicalControl.West] = "X", [PhysicalControl.North] = "Y",
            [PhysicalControl.Back] = "View", [PhysicalControl.Start] = "Menu", [PhysicalControl.Guide] = "Xbox", [PhysicalControl.Misc1] = "Share",
            [PhysicalControl.LeftShoulder] = "LB", [PhysicalControl.RightShoulder] = "RB", [PhysicalControl.LeftTrigger] = "LT", [PhysicalControl.RightTrigger] = "RT",
            [PhysicalControl.LeftStickPress] = "LS", [PhysicalControl.RightStickPress] = "RS"
        },
        [PromptStyle.PlayStation] = new()
        {
            [PhysicalControl.South] = "✕", [PhysicalControl.East] = "○", [PhysicalControl.West] = "□", [PhysicalControl.North] = "△",
            [PhysicalControl.Back] = "Create", [PhysicalControl.Start] = "Options", [PhysicalControl.Guide] = "PS", [PhysicalControl.Misc1] = "Mute",
            [PhysicalControl.Touchpad] = "Touchpad",
            [PhysicalControl.LeftShoulder] = "L1", [PhysicalControl.RightShoulder] = "R1", [PhysicalControl.LeftTrigger] = "L2", [PhysicalControl.RightTrigger] = "R2",
            [PhysicalControl.LeftStickPress] = "L3", [PhysicalControl.RightStickPress] = "R3"
        },
        [PromptStyle.Nintendo] = new()
        {
            [PhysicalControl.South] = "B", [PhysicalControl.East] = "A", [PhysicalControl.West] = "Y", [PhysicalControl.North] = "X",
            [PhysicalControl.Back] = "−", [PhysicalControl.Start] = "+", [PhysicalControl.Guide] = "Home", [PhysicalControl.Misc1] = "Capture",
            [PhysicalControl.LeftShoulder] = "L", [PhysicalControl.RightShoulder] = "R", [PhysicalControl.LeftTrigger] = "ZL", [PhysicalControl.RightTrigger] = "ZR",
            [PhysicalControl.LeftStickPress] = "LS", [PhysicalControl.RightStickPress] = "RS"
        },
        [PromptStyle.Snes] = new()
        {
            [PhysicalControl.South] = "B", [PhysicalControl.East] = "A", [PhysicalControl.West] = "Y", [PhysicalControl.North] = "X",
            [PhysicalControl.Back] = "SELECT", [PhysicalControl.Start] = "START", [PhysicalControl.Guide] = "Home", [PhysicalControl.Misc1] = "Star",
            [PhysicalControl.LeftShoulder] = "L", [PhysicalControl.RightShoulder] = "R", [PhysicalControl.LeftTrigger] = "L2", [PhysicalControl.RightTrigger] = "R2",
            [PhysicalControl.LeftStickPress] = "L3", [PhysicalControl.RightStickPress] = "R3"
        },
        [PromptStyle.Generic] = new()
        {
            [PhysicalControl.South] = "1", [PhysicalControl.East] = "2", [PhysicalControl.West] = "3", [PhysicalControl.North] = "4",
            [PhysicalControl.Back] = "Select", [PhysicalControl.Start] = "Start", [PhysicalControl.Guide] = "Home", [PhysicalControl.Misc1] = "Extra",
            [PhysicalControl.LeftShoulder] = "L1", [PhysicalControl.RightShoulder] = "R1", [PhysicalControl.LeftTrigger] = "L2", [PhysicalControl.RightTrigger] = "R2",
            [PhysicalControl.LeftStickPress] = "L3", [PhysicalControl.RightStickPress] = "R3"
        }
    };

    public static string Label(PromptStyle style, PhysicalControl control)
    {
        // Auto has no set of its own and shows generic labels.
        if (style == PromptStyle.Auto)
        {
            style = PromptStyle.Generic;
        }
        // For a style that is not in Sets, such as a new enum member, the indexer throws before
        // any fallback runs.
        if (Sets[style].TryGetValue(control, out string? value))
        {
            return value;
        }
        // Only Xbox and Nintendo add the S to their stick prefixes. PlayStation and every other
        // style get plain L and R, so LeftStickUp is "LS↑" on Xbox but "L↑" on PlayStation.
        var (stickLeft, stickRight) = style switch
        {
            PromptStyle.Xbox or PromptStyle.Nintendo => ("LS", "RS"),
            PromptStyle.PlayStation => ("L", "R"),
            _ => ("L", "R")
        };
        // Reached only for controls the style's set leaves out. On PlayStation, Touchpad is found
        // earlier as "Touchpad"; other styles get "Pad" here. Paddles are numbered with the right
        // side first: RightPaddle1 is P1 and LeftPaddle1 is P3.
        return control switch
        {
            PhysicalControl.DpadUp => "↑",
            PhysicalControl.DpadDown => "↓",
            PhysicalControl.DpadLeft => "←",
            PhysicalControl.DpadRight => "→",
            PhysicalControl.LeftStickUp => $"{stickLeft}↑",
            PhysicalControl.LeftStickDown => $"{stickLeft}↓",
            PhysicalControl.LeftStickLeft => $"{stickLeft}←",
            PhysicalControl.LeftStickRight => $"{stickLeft}→",
            PhysicalControl.RightStickUp => $"{stickRight}↑",
            PhysicalControl.RightStickDown => $"{stickRight}↓",
            PhysicalControl.RightStickLeft => $"{stickRight}←",
            PhysicalControl.RightStickRight => $"{stickRight}→",
            PhysicalControl.LeftPaddle1 => "P3",
            PhysicalControl.LeftPaddle2 => "P4",
            PhysicalControl.RightPaddle1 => "P1",
            PhysicalControl.RightPaddle2 => "P2",
            PhysicalControl.Touchpad => "Pad",
            _ => control.ToString()
        };
    }

    /// <summary>
    /// Each symbol case must be the same character used in Sets, or the match misses and the symbol
    /// is spoken as written. For example, "−" is the character used for the Nintendo Back label.
    /// Labels without a case, such as "LB", pass through unchanged.
    /// </summary>
    public static string Spoken(string label) => label switch
    {
        "✕" => "Cross",
        "○" => "Circle",
        "□" => "Square",
        "△" => "Triangle",
        "−" => "Minus",
        "+" => "Plus",
        "↑" => "Up",
        "↓" => "Down",
        "←" => "Left",
        "→" => "Right",
        _ => label
    };
}
