/*
 * Holds the geometry of controls drawn on a controller diagram, with hit-testing and rules for the
 * size and placement of each label.
 */
using System;
using System.Linq;
using Companion.Launcher.Core;

namespace Companion.Launcher.Input;

public sealed record DiagramControl(
    PhysicalControl Control,
    DiagramShapeKind Shape,
    double X,
    double Y,
    double W,
    double H,
    double Radius,
    double CaptionDX,
    double CaptionDY,
    string Region = "front")
{
    /// <summary>
    /// For circles, X and Y are already the centre; for other shapes they are the top-left corner.
    /// </summary>
    public double CenterX => Shape == DiagramShapeKind.Circle ? X : X + W / 2;
    public double CenterY => Shape == DiagramShapeKind.Circle ? Y : Y + H / 2;

    /// <summary>
    /// Slop widens the hit area on every side, so a circle of radius 10 accepts taps up to 16 units
    /// from its centre.
    /// </summary>
    public bool Contains(double px, double py, double slop = 6)
    {
        if (Shape == DiagramShapeKind.Circle)
        {
            var distanceSquared = (px - X) * (px - X) + (py - Y) * (py - Y);
            return distanceSquared <= (Radius + slop) * (Radius + slop);
        }

        return px >= X - slop && px <= X + W + slop && py >= Y - slop && py <= Y + H + slop;
    }

    public double LabelSize => Shape == DiagramShapeKind.Circle
        ? Math.Max(13, Radius * 0.72)
        : Math.Min(22, Math.Max(12, H * 0.48));

    /// <summary>
    /// Estimates text width as 0.62 × font size per character. With radius 20, the font size is
    /// 14.4 and the capacity is 34: "LB" needs about 17.9 and stays inside, while "Start" needs
    /// 44.6 and goes outside. Single-character labels always stay inside.
    /// </summary>
    public bool LabelOutside(string label)
    {
        var capacity = Shape == DiagramShapeKind.Circle ? Radius * 1.7 : W - 6;
        return label.Length > 1 && label.Length * LabelSize * 0.62 > capacity;
    }
}

public sealed record DiagramStick(AnalogStick Stick, double X, double Y, double Radius);

public readonly record struct PathCommand(char Verb, double[] Points);
