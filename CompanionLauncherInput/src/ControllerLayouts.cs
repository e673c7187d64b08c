/*
 * Holds a fixed catalog of controller layouts and a picker menu, and resolves ids to layouts.
 * Three base capability sets are shared, and most entries derive a variant from one with a
 * with-expression that changes only the named flags. Get and Exists search only All, so Menu ids
 * without a catalog entry, Automatic and "custom", are not found by Exists and resolve to the
 * generic layout through Get. Several entries share one prompt style and one family key string,
 * such as "playstation" or "handheld".
 */
namespace Companion.Launcher.Input;

public static class ControllerLayouts
{
    /// <summary>
    /// Menu id for automatic detection; All has no layout with this id, so Exists returns false for
    /// it and Get returns the generic layout.
    /// </summary>
    public const string Automatic = "auto";

    /// <summary>
    /// Base set for full gamepads that entries copy with with-expressions; for example, the
    /// dualsense-edge entry turns on Touchpad, Misc1 and Paddles and turns off LowerPaddles, while
    /// the six other flags stay as set here.
    /// </summary>
    private static readonly ControllerCapabilities Pad = new(LeftStick: true, RightStick: true, AnalogTriggers: true, DigitalTriggers: false, Guide: true, Misc1: false, Touchpad: false, Paddles: false, StickPress: true, LowerPaddles: true);
    /// <summary>
    /// Differs from Pad only in using digital instead of analog triggers and in having Misc1 set.
    /// </summary>
    private static readonly ControllerCapabilities NintendoPad = new(LeftStick: true, RightStick: true, AnalogTriggers: false, DigitalTriggers: true, Guide: true, Misc1: true, Touchpad: false, Paddles: false, StickPress: true, LowerPaddles: true);
    /// <summary>
    /// Only LowerPaddles is set here; the 8bitdo-sn30 entry adds Guide on top of it.
    /// </summary>
    private static readonly ControllerCapabilities Retro = new(LeftStick: false, RightStick: false, AnalogTriggers: false, DigitalTriggers: false, Guide: false, Misc1: false, Touchpad: false, Paddles: false, StickPress: false, LowerPaddles: true);

    /// <summary>
    /// Ids in this list are distinct, and Get takes the first match, so a duplicate id would hide
    /// every later entry that shares it. FallbackNote and LabelOverrides are optional named
    /// arguments, and each LabelOverrides map lists only some controls; for example, the
    /// playstation4 entry relabels Back as Share and nothing else.
    /// </summary>
    public static readonly IReadOnlyList<ControllerLayout> All =
    [
        new("xbox360", "Xbox 360 Controller", PromptStyle.Xbox, "xbox", Pad,
            LabelOverrides: new Dictionary<PhysicalControl, string> { [PhysicalControl.Back] = "Back", [PhysicalControl.Start] = "Start", [PhysicalControl.Guide] = "Guide" }),
        new("xbox", "Xbox One / Series X|S Controller", PromptStyle.Xbox, "xbox", Pad with { Misc1 = true }),
        new("xbox-elite", "Xbox Elite Controller", PromptStyle.Xbox, "xbox", Pad with { Paddles = true }),
        new("playstation3", "PlayStation DualShock 3", PromptStyle.PlayStation, "playstation", Pad with { },
            FallbackNote: "PlayStation family diagram", LabelOverrides: new Dictionary<PhysicalControl, string> { [PhysicalControl.Back] = "Select", [PhysicalControl.Start] = "Start" }),
        new("playstation4", "PlayStation DualShock 4", PromptStyle.PlayStation, "playstation", Pad with { Touchpad = true },
            LabelOverrides: new Dictionary<PhysicalControl, string> { [PhysicalControl.Back] = "Share" }),
        new("dualsense", "PlayStation DualSense", PromptStyle.PlayStation, "playstation", Pad with { Touchpad = true, Misc1 = true }),
        new("dualsense-edge", "PlayStation DualSense Edge", PromptStyle.PlayStation, "playstation", Pad with { Touchpad = true, Misc1 = true, Paddles = true, LowerPaddles = false }),
        new("switch-pro", "Nintendo Switch Pro Controller", PromptStyle.Nintendo, "switch", NintendoPad),
        new("joycon-pair", "Nintendo Joy-Con (pair)", PromptStyle.Nintendo, "switch", NintendoPad,
            FallbackNote: "Nintendo Switch family diagram: Joy-Con pairs are drawn as a Pro Controller"),
        new("joycon-single", "Nintendo Joy-Con (single, sideways)", PromptStyle.Nintendo, "generic",
            new ControllerCapabilities(LeftStick: true, RightStick: false, AnalogTriggers: false, DigitalTriggers: false, Guide: false, Misc1: false, Touchpad: false, Paddles: false, StickPress: true, LowerPaddles: true),
            FallbackNote: "Generic diagram: a single sideways Joy-Con has one stick, four buttons and SL/SR"),
        new("switch2-pro", "Nintendo Switch 2 Pro Controller", PromptStyle.Nintendo, "switch", NintendoPad with { Paddles = true, LowerPaddles = false },
            FallbackNote: "Nintendo Switch family diagram; GL/GR are shown as rear buttons. Not verified on hardware",
            LabelOverrides: new Dictionary<PhysicalControl, string> { [PhysicalControl.LeftPaddle1] = "GL", [PhysicalControl.RightPaddle1] = "GR" }),
        new("snes", "SNES / Super Famicom style", PromptStyle.Snes, "snes", Retro),
        new("8bitdo-sn30pro-usb", "8BitDo SN30 Pro USB", PromptStyle.Snes, "sn30pro",
            new ControllerCapabilities(LeftStick: true, RightStick: true, AnalogTriggers: false, DigitalTriggers: true, Guide: true, Misc1: false, Touchpad: false, Paddles: false, StickPress: true, LowerPaddles: true)),
        new("8bitdo-sn30pro", "8BitDo SN30 Pro / SN30 Pro+", PromptStyle.Snes, "sn30pro",
            new ControllerCapabilities(LeftStick: true, RightStick: true, AnalogTriggers: false, DigitalTriggers: true, Guide: true, Misc1: false, Touchpad: false, Paddles: false, StickPress: true, LowerPaddles: true)),
        new("8bitdo-sn30", "8BitDo SN30 (no sticks)", PromptStyle.Snes, "snes", Retro with { Guide = true }),
        new("steam-deck", "Steam Deck", PromptStyle.Xbox, "handheld", Pad with { Paddles = true, Misc1 = true },
            FallbackNote: "Handheld family diagram; trackpads are not drawn",
            LabelOverrides: new Dictionary<PhysicalControl, string> { [PhysicalControl.Guide] = "Steam", [PhysicalControl.Misc1] = "···", [PhysicalControl.LeftPaddle1] = "L4", [PhysicalControl.LeftPaddle2] = "L5", [PhysicalControl.RightPaddle1] = "R4", [PhysicalControl.RightPaddle2] = "R5" }),
        new("rog-ally", "ASUS ROG Ally", PromptStyle.Xbox, "handheld", Pad, FallbackNote: "Handheld family diagram"),
        new("generic", "Generic controller", PromptStyle.Generic, "generic", Pad, FallbackNote: "Generic diagram: buttons are shown by position"),
    ];

    // Picker entries in display order; "custom" has no ControllerLayout of its own.
    public static readonly IReadOnlyList<(string Id, string DisplayName)> Menu =
    [
        (Automatic, "Automatic detection"),
        ("xbox", "Xbox"), ("xbox360", "Xbox 360"),
        ("dualsense", "PlayStation (DualSense)"), ("playstation4", "PlayStation (DualShock 4)"), ("playstation3", "PlayStation (DualShock 3)"), ("dualsense-edge", "PlayStation (DualSense Edge)"),
        ("switch-pro", "Nintendo Switch"), ("joycon-pair", "Nintendo Switch Joy-Con pair"), ("switch2-pro", "Nintendo Switch 2"),
        ("snes", "SNES / Retro Nintendo"), ("8bitdo-sn30pro-usb", "8BitDo SN30 Pro USB"), ("8bitdo-sn30pro", "8BitDo SN30 Pro / Pro+"), ("8bitdo-sn30", "8BitDo SN30"),
        ("steam-deck", "Steam Deck"), ("rog-ally", "ASUS ROG Ally"),
        ("generic", "Generic"),
        ("custom", "Custom"),
    ];

    /// <summary>
    /// Looks up by exact, case-sensitive id, so an unknown id such as "custom" or "Xbox" falls back
    /// to the generic entry; First would throw InvalidOperationException if that entry were removed
    /// from All.
    /// </summary>
    public static ControllerLayout Get(string id) => All.FirstOrDefault(layout => layout.Id == id) ?? All.First(layout => layout.Id == "generic");
    /// <summary>
    /// Checks only All, so it returns false for ids that Menu offers without a catalog entry, such
    /// as Automatic and "custom".
    /// </summary>
    public static bool Exists(string id) => All.Any(layout => layout.Id == id);
}
