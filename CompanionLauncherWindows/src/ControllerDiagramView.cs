/*
 * Draws an interactive controller diagram for a ControllerSession and lets the user pick a
 * physical control with the pointer or the arrow keys. Pointer positions are mapped into diagram
 * units through the fit from ControllerDiagram.Fit, and the session diagram's hit tests and
 * neighbor lookups decide which control is hovered or selected. The selection lives in
 * Session.Selected, shared with the session's owner, while hover is kept only here. Painting
 * stacks the optional inset panel, body and detail outlines, stick wells, each visible control
 * with its labels and actions, and then deflected stick knobs, all under one scale transform that
 * is undone before the fallback note is drawn in client pixels.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using Companion.Launcher.Input;

namespace Companion.Launcher.Windows;

internal sealed class ControllerDiagramView : Control
{
    private readonly LauncherPalette palette;
    /// <summary>
    /// One tooltip is reused for every control; only its text is swapped when the hovered control
    /// changes, and it is released in Dispose.
    /// </summary>
    private readonly ToolTip tip = new() { InitialDelay = 250 };
    /// <summary>
    /// Control under the pointer, or null when the pointer is over no control or has left the view;
    /// painting uses it for the lighter hover fill.
    /// </summary>
    private PhysicalControl? hover;
    public ControllerSession Session { get; }
    /// <summary>
    /// When false, action captions are left out, except that a captioned front face whose name is
    /// too long for it still prints the name at its caption spot.
    /// </summary>
    public bool ShowActions { get; set; } = true;
    /// <summary>Raised when a control is activated with the pointer or the keyboard.</summary>
    public event Action<PhysicalControl>? ControlActivated;

    public ControllerDiagramView(ControllerSession session, LauncherPalette palette)
    {
        Session = session;
        this.palette = palette;
        // The full redraw in OnPaint is double-buffered, and ResizeRedraw repaints on resize
        // because the fit depends on the client size.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        // The view must be a tab stop to take keyboard focus, which the arrow navigation and the
        // focus halo depend on.
        TabStop = true;
        BackColor = palette.Surface;
        AccessibleRole = AccessibleRole.Diagram;
        AccessibleName = "Controller diagram";
        Cursor = Cursors.Hand;
    }

    /// <summary>Scale and offset that fit the diagram into the client area.</summary>
    private (double Scale, double OffsetX, double OffsetY) Frame() =>
        ControllerDiagram.Fit(ClientSize.Width, ClientSize.Height);

    /// <summary>
    /// Inverse of the paint transform: subtract the offset, then divide by the scale. With scale
    /// 0.5 and offset (20, 10), client point (120, 60) maps to diagram point (200, 100).
    /// </summary>
    private (double X, double Y) ToDiagram(Point point)
    {
        var (scale, offsetX, offsetY) = Frame();
        return ((point.X - offsetX) / scale, (point.Y - offsetY) / scale);
    }

    /// <summary>
    /// Arrow keys would otherwise be taken by the form for focus movement; claiming them here
    /// routes them to OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Left or Keys.Right or Keys.Up or Keys.Down || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        var caps = Session.Capabilities;
        // Any non-arrow key maps to (0, 0), which sends it on to the Return/Space check below.
        var (dx, dy) = e.KeyCode switch
        {
            Keys.Left => (-1, 0),
            Keys.Right => (1, 0),
            Keys.Up => (0, -1),
            Keys.Down => (0, 1),
            _ => (0, 0),
        };
        if (dx != 0 || dy != 0)
        {
            // Spatial navigation needs a current item; an empty diagram holds nothing to start from.
            var current = Session.Selected ?? Session.Diagram.VisibleControls(caps).FirstOrDefault()?.Control;
            if (current is { } from)
            {
                // With no neighbor in that direction the selection stays put, but Select still
                // runs to refresh the description and repaint.
                var next = Session.Diagram.Neighbor(from, dx, dy, caps) ?? from;
                Select(next);
            }
            // Arrows are marked handled even when nothing could be selected, so they never move
            // focus away from the diagram.
            e.Handled = true;
        }
        else if ((e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) && Session.Selected is { } chosen)
        {
            // Return or Space activates only when a control is selected; otherwise the key is left
            // unhandled.
            ControlActivated?.Invoke(chosen);
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Writes the shared selection, then updates the accessible description and raises a focus
    /// event so a screen reader announces the newly chosen control.
    /// </summary>
    private void Select(PhysicalControl control)
    {
        Session.Selected = control;
        AccessibleDescription = Describe(control);
        AccessibilityNotifyClients(AccessibleEvents.Focus, -1);
        Invalidate();
    }

    /// <summary>
    /// Builds the text shared by the tooltip and the accessible description: the spoken name, the
    /// position name, then every bound action, each with its modifier as "(with …)", or "not bound"
    /// when the control has no bindings.
    /// </summary>
    public string Describe(PhysicalControl control)
    {
        var bindings = BindingEditor.ActionsOn(Session.Profile, Session.Actions, control);
        var name = Session.Label(control);
        var summary = bindings.Count == 0 ? "not bound"
            : string.Join(", ", bindings.Select(pair => pair.Action.Label + (pair.Binding.Modifier is { } mod ? " (with " + Session.Label(mod) + ")" : "")));
        return $"{PromptSets.Spoken(name)} ({PhysicalControls.PositionName(control)}): {summary}";
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var (x, y) = ToDiagram(e.Location);
        var caps = Session.Capabilities;
        var hit = Session.Diagram.HitTest(x, y, caps);
        // Work is done only when the hovered control changes, not on every pointer move.
        if (hit != hover)
        {
            hover = hit;
            // An empty string clears the tooltip while the pointer is over no control.
            tip.SetToolTip(this, hit is { } control ? Describe(control) : "");
            Invalidate();
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        // Clearing hover on leave keeps a control from staying highlighted after the pointer is
        // gone.
        hover = null;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        // Focus is taken first so the focus halo appears and arrow keys carry on from the clicked
        // control; a click on empty space only focuses.
        Focus();
        var (x, y) = ToDiagram(e.Location);
        var hit = Session.Diagram.HitTest(x, y, Session.Capabilities);
        if (hit is { } control)
        {
            Select(control);
            ControlActivated?.Invoke(control);
        }
        base.OnMouseClick(e);
    }

    /// <summary>Picks the control under a point exactly as a mouse click does, without an
    /// actual pointer.</summary>
    internal PhysicalControl? ClickAt(Point point)
    {
        var (x, y) = ToDiagram(point);
        // A point over no control returns null and leaves the selection untouched.
        if (Session.Diagram.HitTest(x, y, Session.Capabilities) is not { } control)
        {
            return null;
        }
        Select(control);
        ControlActivated?.Invoke(control);
        return control;
    }

    /// <summary>Where a control is drawn, in client coordinates.</summary>
    internal Point? CenterOf(PhysicalControl control)
    {
        var target = Session.Diagram.VisibleControls(Session.Capabilities).FirstOrDefault(value => value.Control == control);
        if (target is null)
        {
            return null;
        }
        var (scale, offsetX, offsetY) = Frame();
        // Forward transform, the reverse of ToDiagram: with scale 0.5 and offset 20, a center at x
        // 200 lands at client x 120, rounded to whole pixels.
        return new Point((int)Math.Round(offsetX + target.CenterX * scale), (int)Math.Round(offsetY + target.CenterY * scale));
    }

    protected override void OnGotFocus(EventArgs e)
    {
        // Seeds the selection with the first visible control so the keyboard has a starting point;
        // it stays null when the diagram shows no control.
        if (Session.Selected is null)
        {
            Session.Selected = Session.Diagram.VisibleControls(Session.Capabilities).FirstOrDefault()?.Control;
        }
        Invalidate();
        base.OnGotFocus(e);
    }

    protected override void OnLostFocus(EventArgs e)
    {
        // Repaint so the dotted halo, drawn only while focused, disappears.
        Invalidate();
        base.OnLostFocus(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        g.Clear(BackColor);
        var diagram = Session.Diagram;
        var caps = Session.Capabilities;
        var (scale, offsetX, offsetY) = Frame();
        // The state is saved so the transform can be dropped before the fallback note, which is
        // placed in client pixels.
        var gsave = g.Save();
        g.TranslateTransform((float)offsetX, (float)offsetY);
        g.ScaleTransform((float)scale, (float)scale);

        // Blend with 0.45 gives a body fill 45 percent of the way from the background colour to
        // the surface colour.
        var fill = Blend(palette.Background, palette.Surface, 0.45f);
        var lineColor = palette.Line;

        if (diagram.HasInset)
        {
            using var inset = new SolidBrush(Blend(palette.Background, palette.Surface, 0.7f));
            // The inset panel is given in diagram units; the title's x of 500 is its center, 40
            // plus half of 920.
            using var panel = Round(40, 8, 920, 112, 18);
            g.FillPath(inset, panel);
            Centered(g, "TOP & REAR", 500, 113, 12, palette.Muted, false);
        }

        using (var body = new SolidBrush(fill))
        using (var pen = new Pen(lineColor, 3f))
        {
            foreach (var data in diagram.BodyPaths)
            {
                using var path = Path(data);
                g.FillPath(body, path);
                g.DrawPath(pen, path);
            }
        }
        using (var detail = new Pen(Blend(lineColor, palette.Background, 0.3f), 2f))
        {
            foreach (var data in diagram.DetailPaths)
            {
                using var path = Path(data);
                g.DrawPath(detail, path);
            }
        }

        var pressed = Session.Pressed;
        var layout = Session.Layout;
        // Wells are drawn before the controls so the controls paint over them, and only for sticks
        // the capabilities report; each well extends 10 units past the stick radius.
        foreach (var stick in diagram.Sticks.Where(stick => stick.Stick == AnalogStick.Left ? caps.LeftStick : caps.RightStick))
        {
            using var well = new SolidBrush(Blend(palette.Background, Color.Black, 0.25f));
            g.FillEllipse(well, (float)(stick.X - stick.Radius - 10), (float)(stick.Y - stick.Radius - 10), (float)((stick.Radius * 2) + 20), (float)((stick.Radius * 2) + 20));
        }

        foreach (var item in diagram.VisibleControls(caps))
        {
            var isPressed = pressed.Contains(item.Control);
            var isSelected = Session.Selected == item.Control;
            var isHover = hover == item.Control;
            // Fill priority is pressed, then hovered, then idle.
            var fillColor = isPressed ? palette.Accent : isHover ? Blend(palette.Surface, palette.Text, 0.18f) : Blend(palette.Surface, palette.Text, 0.06f);
            if (item.Control is PhysicalControl.LeftShoulder or PhysicalControl.RightShoulder)
            {
                // Bumpers keep a darker face of their own.
                fillColor = isPressed ? palette.Accent : Blend(palette.Surface, Color.Black, 0.20f);
            }
            using var path = Shape(item, 0);
            using (var brush = new SolidBrush(fillColor))
            {
                g.FillPath(brush, path);
            }
            // A trigger shows a bar whose width is its width times the live travel, so a face 80
            // wide at travel 0.5 gets a bar 40 wide; travel at or below 0.01 draws no bar.
            if (PhysicalControls.IsTrigger(item.Control) && Session.State is { } live)
            {
                var travel = item.Control == PhysicalControl.LeftTrigger ? live.LeftTrigger : live.RightTrigger;
                if (travel > 0.01)
                {
                    using var clip = Round(item.X, item.Y, item.W * travel, item.H, item.Radius);
                    using var bar = new SolidBrush(Color.FromArgb(150, palette.Accent));
                    g.FillPath(bar, clip);
                }
            }
            // A selected control gets an accent outline 5 wide instead of the line colour at 2.
            using (var outline = new Pen(isSelected ? palette.Accent : lineColor, isSelected ? 5f : 2f))
            {
                g.DrawPath(outline, path);
            }
            // The dotted halo is the shape grown by 9 units and marks the selection only while the
            // view has focus.
            if (isSelected && Focused)
            {
                using var dash = new Pen(palette.Text, 2f) { DashStyle = DashStyle.Dot };
                using var halo = Shape(item, 9);
                g.DrawPath(dash, halo);
            }

            var name = Session.Label(item.Control);
            // A pressed face sits on the accent fill, so its label switches to the rail colour.
            var ink = isPressed ? palette.Rail : palette.Text;
            // Mark each face in its brand button colour.
            if (layout.Prompts == PromptStyle.Xbox && item.Control is >= PhysicalControl.South and <= PhysicalControl.North && !isPressed)
            {
                // Within the South to North range, North, East and South get their own colours and
                // any other value gets the blue one.
                ink = item.Control switch
                {
                    PhysicalControl.North => Color.FromArgb(240, 200, 80),
                    PhysicalControl.East => Color.FromArgb(240, 110, 110),
                    PhysicalControl.South => Color.FromArgb(110, 200, 130),
                    _ => Color.FromArgb(120, 160, 255),
                };
            }
            var outside = item.LabelOutside(name);
            // A short label fits on the face. Only a label too long for the face reads below it.
            if (!outside)
            {
                Centered(g, name, item.CenterX, item.CenterY, item.LabelSize, ink, true);
            }
            // A front face with a caption offset is skipped here because its name is printed at
            // the caption spot further down.
            if (outside && !(item.Region == "front" && (item.CaptionDX != 0 || item.CaptionDY != 0)))
            {
                // The label sits 12 units below the shape's bottom edge: the radius for a circle,
                // half the height otherwise.
                Centered(g, name, item.CenterX, item.CenterY + (item.Shape == DiagramShapeKind.Circle ? item.Radius : item.H / 2) + 12, 12, palette.Text, true);
            }
            // Captioned front faces take this branch when actions are shown or the name did not
            // fit on the face.
            if (item.Region == "front" && (item.CaptionDX != 0 || item.CaptionDY != 0) && (ShowActions || outside))
            {
                // A face that carries a caption prints its unmodified actions alongside it.
                var actions = ShowActions
                    ? BindingEditor.ActionsOn(Session.Profile, Session.Actions, item.Control).Where(pair => pair.Binding.Modifier is null).Select(pair => pair.Action.Label).ToArray()
                    : Array.Empty<string>();
                // Captions are capped at 16 characters; a 22-character text becomes its first 15
                // characters plus an ellipsis.
                var actionText = Trim(string.Join(" · ", actions), 16);
                if (outside)
                {
                    // With a too-long name the caption carries the name and any actions together,
                    // and continue skips the branch for uncaptioned controls.
                    Centered(g, actionText.Length > 0 ? name + ": " + actionText : name, item.CenterX + item.CaptionDX, item.CenterY + item.CaptionDY, 13, palette.Text, false);
                    continue;
                }
                if (actionText.Length > 0)
                {
                    Centered(g, actionText, item.CenterX + item.CaptionDX, item.CenterY + item.CaptionDY, 13, palette.Muted, false);
                }
            }
            else if (ShowActions && item.Region != "front")
            {
                // Controls outside the front region show only their first unmodified action,
                // trimmed to 14 characters, 9 units below the shape.
                var actions = BindingEditor.ActionsOn(Session.Profile, Session.Actions, item.Control).Where(pair => pair.Binding.Modifier is null).Select(pair => pair.Action.Label).ToArray();
                if (actions.Length != 0)
                {
                    Centered(g, Trim(actions[0], 14), item.CenterX, item.Y + item.H + 9, 11, palette.Muted, false);
                }
            }
        }

        // Stick knobs follow the processed stick position while the stick is deflected.
        foreach (var stick in diagram.Sticks.Where(stick => stick.Stick == AnalogStick.Left ? caps.LeftStick : caps.RightStick))
        {
            var position = Session.ProcessedStick(stick.Stick);
            // No knob is drawn without live state or when the combined deflection is at most 0.01;
            // otherwise the position is scaled by the stick radius, so X 0.5 on a radius of 30
            // shifts the knob 15 units.
            if (Session.State is null || Math.Abs(position.X) + Math.Abs(position.Y) <= 0.01)
            {
                continue;
            }
            var knob = 11;
            using var brush = new SolidBrush(palette.Accent);
            g.FillEllipse(brush, (float)(stick.X + (position.X * stick.Radius) - knob), (float)(stick.Y + (position.Y * stick.Radius) - knob), knob * 2, knob * 2);
        }

        // Everything after this point is in client pixels again.
        g.Restore(gsave);
        if (layout.FallbackNote is { } note)
        {
            // The note runs along the bottom 24 pixels and ends in an ellipsis when too long for
            // the width.
            TextRenderer.DrawText(g, note, LauncherPalette.Font(9), new Rectangle(8, ClientSize.Height - 24, ClientSize.Width - 16, 20), palette.Muted, TextFormatFlags.EndEllipsis);
        }
    }

    /// <summary>
    /// Texts within the limit are returned unchanged; longer ones keep length - 1 characters plus
    /// an ellipsis, so the result is exactly the limit long.
    /// </summary>
    private static string Trim(string text, int length) => text.Length <= length ? text : text[..(length - 1)] + "…";

    /// <summary>
    /// Centers the text on (x, y) under whatever transform is active by subtracting half the
    /// measured size; a new font is created and disposed on each call.
    /// </summary>
    private void Centered(Graphics g, string text, double x, double y, double size, Color color, bool bold)
    {
        using var font = new Font("Segoe UI", (float)size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);
        var measure = g.MeasureString(text, font);
        using var brush = new SolidBrush(color);
        g.DrawString(text, font, brush, (float)(x - (measure.Width / 2)), (float)(y - (measure.Height / 2)));
    }

    /// <summary>
    /// Grow enlarges every side by the same amount, adding to a circle's radius or to a rectangle's
    /// edges and corner radius, which is how the focus halo wraps the face.
    /// </summary>
    private static GraphicsPath Shape(DiagramControl control, double grow)
    {
        if (control.Shape == DiagramShapeKind.Circle)
        {
            var path = new GraphicsPath();
            path.AddEllipse((float)(control.X - control.Radius - grow), (float)(control.Y - control.Radius - grow), (float)((control.Radius + grow) * 2), (float)((control.Radius + grow) * 2));
            return path;
        }
        return Round(control.X - grow, control.Y - grow, control.W + (grow * 2), control.H + (grow * 2), control.Radius + grow);
    }

    private static GraphicsPath Round(double x, double y, double w, double h, double r)
    {
        var path = new GraphicsPath();
        // The corner diameter is clamped between 1 and the shorter side so opposite arcs never
        // overlap; with w 40, h 20 and r 18, d becomes 20.
        var d = (float)Math.Max(1, Math.Min(r * 2, Math.Min(w, h)));
        // Shapes under 1 unit in either dimension become a plain rectangle at least 1 unit wide
        // and high, such as a trigger bar at tiny travel.
        if (w < 1 || h < 1)
        {
            path.AddRectangle(new RectangleF((float)x, (float)y, (float)Math.Max(w, 1), (float)Math.Max(h, 1)));
            return path;
        }
        path.AddArc((float)x, (float)y, d, d, 180, 90);
        path.AddArc((float)(x + w - d), (float)y, d, d, 270, 90);
        path.AddArc((float)(x + w - d), (float)(y + h - d), d, d, 0, 90);
        path.AddArc((float)x, (float)(y + h - d), d, d, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Turns parsed path commands into a GraphicsPath using absolute coordinates; current tracks
    /// the pen, Z returns it to the figure start, and any other verb is skipped.
    /// </summary>
    private static GraphicsPath Path(string data)
    {
        var path = new GraphicsPath();
        PointF current = default;
        PointF start = default;
        foreach (var command in ControllerDiagram.ParsePath(data))
        {
            var points = command.Points;
            switch (command.Verb)
            {
                case 'M':
                    path.StartFigure();
                    start = current = new PointF((float)points[0], (float)points[1]);
                    break;
                case 'L':
                    var line = new PointF((float)points[0], (float)points[1]);
                    path.AddLine(current, line);
                    current = line;
                    break;
                case 'C':
                    var end = new PointF((float)points[4], (float)points[5]);
                    path.AddBezier(current, new PointF((float)points[0], (float)points[1]), new PointF((float)points[2], (float)points[3]), end);
                    current = end;
                    break;
                case 'Z':
                    path.CloseFigure();
                    current = start;
                    break;
            }
        }
        return path;
    }

    /// <summary>
    /// Per-channel linear mix that drops alpha, so the result is always opaque; t 0 gives a, t 1
    /// gives b, and red 0 to 200 at t 0.45 gives 90.
    /// </summary>
    private static Color Blend(Color a, Color b, float t) => Color.FromArgb((int)(a.R + ((b.R - a.R) * t)), (int)(a.G + ((b.G - a.G) * t)), (int)(a.B + ((b.B - a.B) * t)));

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The tooltip is a component rather than a child control, so it is released here
            // explicitly.
            tip.Dispose();
        }
        base.Dispose(disposing);
    }
}
