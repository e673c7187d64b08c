namespace Companion.Launcher.Input;

/// <summary>
/// Capture requires Remap, and BeginCapture throws in Test.
/// </summary>
public enum ControllerMode
{
    Test,
    Remap,
}

// Which stick a setting or reading refers to.
public enum AnalogStick
{
    Left,
    Right,
}

// What happens when a chosen binding is already used elsewhere in the same
// profile.
public enum ConflictPolicy
{
    Swap,
    Replace,
    Allow,
}

// How certain a device identification is.
public enum IdentificationConfidence
{
    Unknown,
    Ambiguous,
    Likely,
    Exact,
    Manual,
}

// Which button names and artwork prompts use. Auto follows the controller's layout.
public enum PromptStyle
{
    Auto,
    Xbox,
    PlayStation,
    Nintendo,
    Snes,
    Generic,
}

// Shapes a controller diagram is drawn from.
public enum DiagramShapeKind
{
    Circle,
    RoundRect,
}
