namespace Companion.Launcher.Input;

/// <summary>
/// Analog-stick shaping parameters. Defaults: 0.1 inner deadzone, 0.02 outer
/// edge, full sensitivity.
/// </summary>
public sealed record StickSettings(
    double InnerDeadzone = 0.1,
    double OuterDeadzone = 0.02,
    double Sensitivity = 1.0,
    bool InvertX = false,
    bool InvertY = false)
{
    /// <summary>Problems with the deadzone/sensitivity triple.</summary>
    public IReadOnlyList<string> Validate(string name)
    {
        var problems = new List<string>();
        if (InnerDeadzone is < 0 or > 0.9)
            problems.Add($"{name}: the inner deadzone must be between 0% and 90%.");
        if (OuterDeadzone is < 0 or > 0.5)
            problems.Add($"{name}: the outer deadzone must be between 0% and 50%.");
        // Each deadzone can be in range while their sum leaves too little travel, as with 0.9 and
        // 0.05.
        if (InnerDeadzone + OuterDeadzone >= 0.95)
            problems.Add($"{name}: the deadzones leave no usable range.");
        if (Sensitivity is < 0.25 or > 3.0)
            problems.Add($"{name}: sensitivity must be between 0.25 and 3.");
        return problems;
    }

    /// <summary>
    /// Applies the deadzones and sensitivity to a raw stick deflection, keeping
    /// its direction.
    /// </summary>
    public (double X, double Y) Apply(double x, double y)
    {
        var magnitude = Math.Sqrt(x * x + y * y);
        // The zero check keeps the divisions by magnitude below from dividing by zero, even if
        // InnerDeadzone is set negative without validation.
        if (magnitude <= InnerDeadzone || magnitude == 0)
            return (0, 0);
        // Maps the travel between the two deadzones onto 0..1. With the defaults, 0.54 becomes
        // (0.54 - 0.1) / 0.88 = 0.5. The floor keeps the divisor positive when the deadzones sum
        // to 1 or more.
        var rescaled = Math.Clamp(
            (magnitude - InnerDeadzone) / Math.Max(0.000001, 1 - InnerDeadzone - OuterDeadzone),
            0,
            1);
        // Sensitivity scales after rescaling and caps at full deflection, so 0.5 at 1.5 gives
        // 0.75.
        var shaped = Math.Min(1, rescaled * Sensitivity);
        // Dividing by magnitude gives the unit direction, so diagonal input keeps its angle.
        var nx = x / magnitude * shaped;
        var ny = y / magnitude * shaped;
        return (InvertX ? -nx : nx, InvertY ? -ny : ny);
    }
}

/// <summary>Trigger deadzone and how far it takes to count as a press.</summary>
public sealed record TriggerSettings(double Deadzone = 0.05, double PressThreshold = 0.5)
{
    public IReadOnlyList<string> Validate(string name)
    {
        // Any failed check gives the same single message. The press point must be strictly above
        // the deadzone.
        if (!(Deadzone is < 0 or > 0.9)
            && !(PressThreshold is < 0.05 or > 0.95)
            && !(PressThreshold <= Deadzone))
        {
            return [];
        }
        return [$"{name}: the trigger deadzone must be below its press point (5%–95%)."];
    }

    /// <summary>Full-range trigger value (0..1) with the deadzone removed.</summary>
    public double Apply(double value) =>
        value <= Deadzone ? 0 : Math.Clamp((value - Deadzone) / (1 - Deadzone), 0, 1);

    /// <summary>
    /// This compares the raw value, not the result of Apply.
    /// </summary>
    public bool IsPressed(double value) => value >= PressThreshold;
}

/// <summary>Rumble feedback.</summary>
public sealed record VibrationSettings(bool Enabled = true, int Strength = 100);

/// <summary>
/// One profile of editable controller settings. Profiles are named presets, may
/// be bound to a particular device, and bindings may be customized per profile.
/// </summary>
public sealed record ControllerProfile
{
    public required string Id { get; init; }

    public string Name { get; init; } = "Default";

    /// <summary>The device this profile belongs to (null when it is shared).</summary>
    public string? DeviceKey { get; init; }

    /// <summary>
    /// Which picture to draw: "auto" follows the controller family, a preset
    /// name such as "ps5" picks a preset outright, and "custom" uses the user's
    /// diagram from <see cref="CustomDiagramLayout"/>.
    /// </summary>
    public string Layout { get; init; } = "auto";

    /// <summary>The bundled front/back diagram to use when <see cref="Layout"/> is "custom".</summary>
    public string? CustomDiagramLayout { get; init; }

    /// <summary>Prompt artwork and button names used on the device diagram.</summary>
    public PromptStyle Prompts { get; init; } = PromptStyle.Auto;

    /// <summary>
    /// Action → list of custom button combos, e.g.
    /// { "navigate.up": ["dpad.up", "home"] }. Anything not listed uses the
    /// built-in defaults.
    /// </summary>
    public Dictionary<string, List<string>> Bindings { get; init; }
        = new(StringComparer.Ordinal);

    public StickSettings LeftStick { get; init; } = new();

    public StickSettings RightStick { get; init; } = new();

    /// <summary>Treats the right stick as the left one and vice versa.</summary>
    public bool SwapSticks { get; init; }

    public TriggerSettings Triggers { get; init; } = new();

    public VibrationSettings Vibration { get; init; } = new();

    /// <summary>Parsed custom bindings for an action; empty when none are set.</summary>
    public IReadOnlyList<PadBinding> BindingsFor(string actionId)
    {
        // Action ids match case-sensitively.
        if (!Bindings.TryGetValue(actionId, out var specs))
            return [];
        // Each call parses the stored strings again into a new array.
        return specs.Select(PadBinding.Parse).ToArray();
    }
}

/// <summary>Which profile each connected player uses.</summary>
public sealed record PlayerAssignment(
    int Seat,
    string? PreferredDeviceKey = null,
    string? ProfileId = null);
