/*
 * Holds one snapshot of a controller's inputs, with digital buttons in a flat array and sticks and
 * triggers as doubles, and decides whether a given control counts as pressed. Clone makes a copy
 * that shares nothing, so a caller can keep a snapshot while the source keeps changing.
 */
using System.Text.Json.Serialization;

namespace Companion.Launcher.Input;

public sealed class ControllerState
{
    /// <summary>
    /// Indexed by the integer value of PhysicalControl, so it has room for values 0 to 20.
    /// </summary>
    public bool[] Buttons { get; } = new bool[21];

    public double LeftX { get; set; }

    public double LeftY { get; set; }

    public double RightX { get; set; }

    public double RightY { get; set; }

    public double LeftTrigger { get; set; }

    public double RightTrigger { get; set; }

    public bool IsPressed(PhysicalControl control, TriggerSettings? triggers = null)
    {
        triggers ??= new TriggerSettings(0.05, 0.5);
        // A stick direction counts as pressed at 0.5 or more along its axis, with negative Y
        // meaning up, so LeftY = -0.5 reports LeftStickUp. Any other control numbered 21 or higher
        // reads as not pressed.
        return control switch
        {
            PhysicalControl.LeftTrigger => triggers.IsPressed(LeftTrigger),
            PhysicalControl.RightTrigger => triggers.IsPressed(RightTrigger),
            PhysicalControl.LeftStickUp => LeftY <= -0.5,
            PhysicalControl.LeftStickDown => LeftY >= 0.5,
            PhysicalControl.LeftStickLeft => LeftX <= -0.5,
            PhysicalControl.LeftStickRight => LeftX >= 0.5,
            PhysicalControl.RightStickUp => RightY <= -0.5,
            PhysicalControl.RightStickDown => RightY >= 0.5,
            PhysicalControl.RightStickLeft => RightX <= -0.5,
            PhysicalControl.RightStickRight => RightX >= 0.5,
            _ => (int)control < Buttons.Length && Buttons[(int)control]
        };
    }

    public IEnumerable<PhysicalControl> Pressed(TriggerSettings? triggers = null) =>
        PhysicalControls.All.Where(control => IsPressed(control, triggers));

    public ControllerState Clone()
    {
        ControllerState result = new()
        {
            LeftX = LeftX,
            LeftY = LeftY,
            RightX = RightX,
            RightY = RightY,
            LeftTrigger = LeftTrigger,
            RightTrigger = RightTrigger
        };
        // Buttons has no setter, so the initializer cannot assign it, and copying the contents
        // keeps the two instances from sharing one array.
        Buttons.CopyTo(result.Buttons, 0);
        return result;
    }
}
