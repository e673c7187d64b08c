using System;
using System.Drawing;
using System.Windows.Forms;
using Companion.Launcher.Core;

namespace Companion.Launcher.Windows;

/// <summary>
/// Converts a LauncherTheme's color strings to Colors once, at construction, and builds styled
/// labels and buttons from them; Error and Success ignore the theme.
/// </summary>
internal sealed class LauncherPalette(LauncherTheme theme)
{
    public Color Background { get; } = Parse(theme.Background, "#1A182A");
    public Color Surface { get; } = Parse(theme.Surface, "#2A263E");
    public Color Accent { get; } = Parse(theme.Accent, "#FAD870");
    public Color Text { get; } = Parse(theme.Text, "#F7F3FF");
    public Color Muted { get; } = Parse(theme.Muted, "#C2B6D8");
    public Color Error { get; } = Color.FromArgb(255, 166, 162);
    public Color Success { get; } = Color.FromArgb(158, 219, 179);
    /// <summary>
    /// Rail darkens the background 30% toward black; for example, the fallback #1A182A (26,24,42)
    /// becomes (18,16,29) after truncation.
    /// </summary>
    public Color Rail { get; } = Blend(Parse(theme.Background, "#1A182A"), Color.Black, 0.3f);
    /// <summary>
    /// Mixes 25% of Muted into Surface, giving the border color for non-primary buttons.
    /// </summary>
    public Color Line { get; } = Blend(Parse(theme.Surface, "#2A263E"), Parse(theme.Muted, "#C2B6D8"), 0.25f);

    private static Color Parse(string value, string fallback)
    {
        // Blank input uses the fallback, and so does any string that FromHtml rejects with
        // ArgumentException.
        try { return ColorTranslator.FromHtml(string.IsNullOrWhiteSpace(value) ? fallback : value); }
        catch (ArgumentException) { return ColorTranslator.FromHtml(fallback); }
    }

    /// <summary>
    /// Returns a new Font on every call.
    /// </summary>
    public static Font Font(float size = 11f, FontStyle style = FontStyle.Regular)
        => new("Segoe UI", size, style);

    /// <summary>
    /// With UseMnemonic off, an '&amp;' in the text shows as written instead of marking an access
    /// key.
    /// </summary>
    public Label Label(string text, float size = 11f, Color? color = null)
        => new() { Text = text, AutoSize = true, Font = Font(size), ForeColor = color ?? Text, Margin = new Padding(0, 0, 0, 8), UseMnemonic = false };

    /// <summary>
    /// Primary buttons get an Accent fill with Rail text, and others get Surface with Text; action
    /// runs on each Click.
    /// </summary>
    public Button Button(string text, Action action, bool primary = false, int width = 170)
    {
        var button = new CompanionButton
        {
            Text = text, Size = new(width, 44), Margin = new(0, 4, 12, 8),
            FlatStyle = FlatStyle.Flat, BackColor = primary ? Accent : Surface, ForeColor = primary ? Rail : Text,
            Font = Font(11, FontStyle.Bold), Cursor = Cursors.Hand, UseMnemonic = false,
            DisabledText = Muted, DisabledBackground = Surface, DisabledBorder = Line,
        };
        button.FlatAppearance.BorderColor = primary ? Accent : Line;
        // The hover fill moves 12% toward Text, and CompanionButton.OnPaint reads it back.
        button.FlatAppearance.MouseOverBackColor = Blend(button.BackColor, Text, 0.12f);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Interpolates each channel and truncates to int: amount 0 gives source, and 1 gives target;
    /// alpha is not carried, so the result is opaque.
    /// </summary>
    private static Color Blend(Color source, Color target, float amount)
        => Color.FromArgb((int)(source.R + (target.R - source.R) * amount), (int)(source.G + (target.G - source.G) * amount), (int)(source.B + (target.B - source.B) * amount));
}

/// <summary>
/// Paints the whole face itself so that a disabled button uses the palette's disabled colors.
/// </summary>
internal sealed class CompanionButton : Button
{
    public required Color DisabledText { get; init; }
    public required Color DisabledBackground { get; init; }
    public required Color DisabledBorder { get; init; }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Hover is worked out from the cursor position at the moment of painting.
        var hovered = Enabled && ClientRectangle.Contains(PointToClient(Cursor.Position));
        e.Graphics.Clear(!Enabled ? DisabledBackground : hovered ? FlatAppearance.MouseOverBackColor : BackColor);
        using var border = new Pen(Enabled ? FlatAppearance.BorderColor : DisabledBorder);
        e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        // NoPrefix matches UseMnemonic being off, and EndEllipsis cuts text that is too wide.
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Enabled ? ForeColor : DisabledText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        if (Focused)
            ControlPaint.DrawFocusRectangle(e.Graphics, new Rectangle(4, 4, Width - 8, Height - 8), ForeColor, BackColor);
    }
}
