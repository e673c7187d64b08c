/*
 * Describes one controller drawing in a fixed 1000 by 700 coordinate space and answers layout
 * questions about it. VisibleControls keeps only the controls for which the capabilities report
 * Has, and HitTest and Neighbor both search only that filtered set. Fit maps the drawing into a
 * view, and ParsePath turns the stored path strings into drawing commands.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Companion.Launcher.Input;

public sealed record ControllerDiagram(
    string Id, string Title,
    IReadOnlyList<string> BodyPaths, IReadOnlyList<string> DetailPaths,
    IReadOnlyList<DiagramControl> Controls,
    IReadOnlyList<DiagramStick> Sticks,
    bool HasInset)
{
    public const double Width = 1000, Height = 700, InsetBottom = 128;

    public IReadOnlyList<DiagramControl> VisibleControls(ControllerCapabilities capabilities)
        => Controls.Where(control => capabilities.Has(control.Control)).ToArray();

    /// <summary>
    /// Of the visible controls whose Contains accepts the point (passed a margin of 6), this picks
    /// the one with the nearest centre by squared distance. An earlier control wins a tie, and null
    /// means nothing matched.
    /// </summary>
    public PhysicalControl? HitTest(double x, double y, ControllerCapabilities capabilities)
    {
        DiagramControl? best = null;
        var bestDistance = double.MaxValue;
        foreach (var control in VisibleControls(capabilities))
        {
            if (!control.Contains(x, y, 6)) continue;
            var distance = (x - control.CenterX) * (x - control.CenterX) + (y - control.CenterY) * (y - control.CenterY);
            if (distance < bestDistance) { best = control; bestDistance = distance; }
        }
        return best?.Control;
    }

    /// <summary>Letterbox placement: a single scale and offset mapping SVG units to view
    /// pixels.</summary>
    public static (double Scale, double OffsetX, double OffsetY) Fit(double viewWidth, double viewHeight)
    {
        // Example: a 500 by 700 view gives ratios 0.5 and 1, so the scale is 0.5, offset X is 0
        // and offset Y is (700 - 350) / 2 = 175. The 0.05 floor keeps the scale positive for a
        // zero or tiny view.
        var scale = System.Math.Max(0.05, System.Math.Min(viewWidth / Width, viewHeight / Height));
        return (scale, (viewWidth - (Width * scale)) / 2, (viewHeight - (Height * scale)) / 2);
    }

    /// <summary>
    /// If from is not visible, this returns the first visible control, or null when there is none.
    /// A candidate must lie more than 1 unit ahead along (dx, dy), and 2.5 times its sideways
    /// offset is added to its score. Example: with dx 1 and dy 0, a candidate 100 to the right and
    /// 20 down scores 100 + 50 = 150.
    /// </summary>
    public PhysicalControl? Neighbor(PhysicalControl from, int dx, int dy, ControllerCapabilities capabilities)
    {
        var visible = VisibleControls(capabilities);
        var origin = visible.FirstOrDefault(control => control.Control == from);
        if (origin is null) return visible.FirstOrDefault()?.Control;
        DiagramControl? best = null;
        var bestScore = double.MaxValue;
        foreach (var candidate in visible.Where(control => control.Control != from))
        {
            var vx = candidate.CenterX - origin.CenterX;
            var vy = candidate.CenterY - origin.CenterY;
            var along = (vx * dx) + (vy * dy);
            if (along <= 1) continue;
            var perpendicular = System.Math.Abs((vx * dy) - (vy * dx));
            var score = along + (perpendicular * 2.5);
            if (score < bestScore) { bestScore = score; best = candidate; }
        }
        return best?.Control;
    }

    /// <summary>
    /// Commas count as separators. Only the first character of a verb token is read, and lowercase
    /// or unknown verbs throw FormatException. An empty string gives an empty list.
    /// </summary>
    public static IReadOnlyList<PathCommand> ParsePath(string data)
    {
        var commands = new List<PathCommand>();
        var tokens = data.Replace(",", " ").Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        var index = 0;
        while (index < tokens.Length)
        {
            var verb = tokens[index++][0];
            var arity = verb switch { 'M' or 'L' => 2, 'C' => 6, 'Z' => 0, _ => throw new System.FormatException($"Unsupported path verb: {verb}") };
            var arguments = new double[arity];
            for (var i = 0; i < arity; i++)
                arguments[i] = double.Parse(tokens[index++], CultureInfo.InvariantCulture);
            commands.Add(new PathCommand(verb, arguments));
        }
        return commands;
    }
}
