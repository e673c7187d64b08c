/*
 * Builds the fixed set of controller drawings and looks one up by id. Helpers place each group of
 * controls from a centre point: d-pad arms, the four face buttons, stick presses, and the strip of
 * shoulders, triggers and paddles at the top. Each diagram concatenates those groups with its own
 * extra buttons. Get returns the diagram whose id matches and falls back to Generic.
 */
using System.Collections.Generic;
using System.Linq;

namespace Companion.Launcher.Input;

public static class ControllerDiagrams
{
    /// <summary>
    /// Circle centred at (x, y) with radius r. Width and height are passed as 0, and cdx and cdy go
    /// through to DiagramControl unchanged.
    /// </summary>
    private static DiagramControl C(PhysicalControl control, double x, double y, double r, double cdx = 0, double cdy = 0)
        => new(control, DiagramShapeKind.Circle, x, y, 0, 0, r, cdx, cdy);

    /// <summary>
    /// Rounded rectangle of size w by h with corner radius r; Dpad and Inset pass its top-left
    /// corner as (x, y). The region defaults to "front".
    /// </summary>
    private static DiagramControl R(PhysicalControl control, double x, double y, double w, double h, double r,
        double cdx = 0, double cdy = 0, string region = "front")
        => new(control, DiagramShapeKind.RoundRect, x, y, w, h, r, cdx, cdy, region);

    /// <summary>
    /// Four arms meet around (cx, cy), each starting width/2 from the centre so that together they
    /// frame an empty square. Up and Down are width by arm, while Left and Right are arm by width.
    /// Example: Dpad(390, 440) puts Up at (375, 391), sized 30 by 34. The trailing offsets push
    /// outward by arm + 26 vertically and arm + 44 sideways.
    /// </summary>
    private static IEnumerable<DiagramControl> Dpad(double cx, double cy, double arm = 34, double width = 30)
        => new[]
        {
            R(PhysicalControl.DpadUp, cx - (width / 2), cy - arm - (width / 2), width, arm, 5, 0, -arm - 26),
            R(PhysicalControl.DpadDown, cx - (width / 2), cy + (width / 2), width, arm, 5, 0, arm + 26),
            R(PhysicalControl.DpadLeft, cx - arm - (width / 2), cy - (width / 2), arm, width, 5, -arm - 44, 0),
            R(PhysicalControl.DpadRight, cx + (width / 2), cy - (width / 2), arm, width, 5, arm + 44, 0),
        };

    /// <summary>
    /// The four circles sit spread units from the centre. Their offsets extend r + 18 above or
    /// below and r + 40 to either side.
    /// </summary>
    private static IEnumerable<DiagramControl> Face(double cx, double cy, double spread, double r)
        => new[]
        {
            C(PhysicalControl.North, cx, cy - spread, r, 0, -r - 18),
            C(PhysicalControl.South, cx, cy + spread, r, 0, r + 18),
            C(PhysicalControl.West, cx - spread, cy, r, -r - 40, 0),
            C(PhysicalControl.East, cx + spread, cy, r, r + 40, 0),
        };

    /// <summary>
    /// Only the stick press is a control here; any value other than AnalogStick.Left maps to
    /// RightStickPress. Callers repeat the same centre and radius in the matching DiagramStick.
    /// </summary>
    private static IEnumerable<DiagramControl> Stick(AnalogStick stick, double cx, double cy, double r)
        => new[] { C(stick == AnalogStick.Left ? PhysicalControl.LeftStickPress : PhysicalControl.RightStickPress, cx, cy, r, 0, r + 20) };

    /// <summary>
    /// Triggers and shoulders sit at the outer edges of the top strip, with rear paddles in the
    /// middle. Every entry ends by y = 108, above InsetBottom of 128. A false flag leaves null
    /// entries that the Where removes, and the ! only silences the nullable warning.
    /// </summary>
    private static IEnumerable<DiagramControl> Inset(bool triggers = true, bool paddles = true)
        => new[]
        {
            triggers ? R(PhysicalControl.LeftTrigger, 70, 22, 210, 40, 14, 0, 0, "top") : null,
            R(PhysicalControl.LeftShoulder, 70, 72, 210, 36, 12, 0, 0, "top"),
            triggers ? R(PhysicalControl.RightTrigger, 720, 22, 210, 40, 14, 0, 0, "top") : null,
            R(PhysicalControl.RightShoulder, 720, 72, 210, 36, 12, 0, 0, "top"),
            paddles ? R(PhysicalControl.LeftPaddle1, 320, 26, 150, 34, 10, 0, 0, "rear") : null,
            paddles ? R(PhysicalControl.LeftPaddle2, 320, 72, 150, 34, 10, 0, 0, "rear") : null,
            paddles ? R(PhysicalControl.RightPaddle1, 530, 26, 150, 34, 10, 0, 0, "rear") : null,
            paddles ? R(PhysicalControl.RightPaddle2, 530, 72, 150, 34, 10, 0, 0, "rear") : null,
        }.Where(control => control is not null)!;

    /// <summary>
    /// Ids are compared with ordinal string equality, so case must match. An unknown or null id
    /// returns Generic, never null.
    /// </summary>
    public static ControllerDiagram Get(string id) => All.FirstOrDefault(diagram => diagram.Id == id) ?? Generic;

    /// <summary>
    /// The left stick is at upper left and the d-pad at lower left; the face buttons are at upper
    /// right and the right stick at lower right. The DiagramStick entries repeat the centres and
    /// radii given to Stick, so moving one means moving both.
    /// </summary>
    public static readonly ControllerDiagram Xbox = new(
        "xbox", "Xbox-style controller",
        new[]
        {
            "M 300 190 C 380 165 620 165 700 190 C 800 200 870 232 902 322 C 942 442 968 600 900 650 C 838 692 778 642 740 582 C 700 532 640 522 500 522 C 360 522 300 532 260 582 C 222 642 162 692 100 650 C 32 600 58 442 98 322 C 130 232 200 200 300 190 Z",
        },
        new[]
        {
            "M 470 218 C 480 210 520 210 530 218",
        },
        Inset(true, true)
            .Concat(Dpad(390, 440))
            .Concat(Face(712, 322, 46, 25))
            .Concat(Stick(AnalogStick.Left, 290, 322, 50))
            .Concat(Stick(AnalogStick.Right, 612, 440, 50))
            .Concat(new[]
            {
                C(PhysicalControl.Back, 444, 322, 15, -4, 32),
                C(PhysicalControl.Start, 556, 322, 15, 4, 32),
                C(PhysicalControl.Guide, 500, 252, 24, 0, -38),
                C(PhysicalControl.Misc1, 500, 362, 11, 0, 26),
            }).ToArray(),
        new[] { new DiagramStick(AnalogStick.Left, 290, 322, 50), new DiagramStick(AnalogStick.Right, 612, 440, 50) },
        true);

    /// <summary>
    /// The d-pad and face buttons sit high and both sticks low. The Touchpad lies 6 units inside
    /// the detail rectangle on every side, and Back and Start sit just outside it at x 352 and 626.
    /// </summary>
    public static readonly ControllerDiagram PlayStation = new(
        "playstation", "PlayStation-style controller",
        new[]
        {
            "M 290 202 C 380 186 620 186 710 202 C 800 212 862 242 892 322 C 932 432 962 612 890 656 C 828 692 770 632 730 562 C 700 516 660 506 500 506 C 340 506 300 516 270 562 C 230 632 172 692 110 656 C 38 612 68 432 108 322 C 138 242 200 212 290 202 Z",
        },
        new[] { "M 398 214 L 602 214 L 602 318 L 398 318 Z" },
        Inset(true, true)
            .Concat(Dpad(272, 330))
            .Concat(Face(728, 330, 48, 25))
            .Concat(Stick(AnalogStick.Left, 392, 446, 46))
            .Concat(Stick(AnalogStick.Right, 608, 446, 46))
            .Concat(new[]
            {
                R(PhysicalControl.Touchpad, 404, 220, 192, 92, 14, 0, -8, "front"),
                R(PhysicalControl.Back, 352, 232, 22, 40, 8, -24, -38, "front"),
                R(PhysicalControl.Start, 626, 232, 22, 40, 8, 24, -38, "front"),
                C(PhysicalControl.Guide, 500, 412, 18, 0, -30),
                R(PhysicalControl.Misc1, 484, 440, 32, 12, 6, 0, 22, "front"),
            }).ToArray(),
        new[] { new DiagramStick(AnalogStick.Left, 392, 446, 46), new DiagramStick(AnalogStick.Right, 608, 446, 46) },
        true);

    /// <summary>
    /// Same arrangement as Xbox, with slightly smaller sticks and face buttons. Back and Start
    /// differ in height, 12 against 24.
    /// </summary>
    public static readonly ControllerDiagram Switch = new(
        "switch", "Nintendo Switch-style controller",
        new[]
        {
            "M 318 198 C 420 178 580 178 682 198 C 794 210 864 250 886 336 C 914 456 930 604 866 646 C 806 684 748 632 714 574 C 684 528 628 518 500 518 C 372 518 316 528 286 574 C 252 632 194 684 134 646 C 70 604 86 456 114 336 C 136 250 206 210 318 198 Z",
        },
        new[] { "M 330 214 C 420 198 580 198 670 214" },
        Inset(true, true)
            .Concat(Dpad(392, 444))
            .Concat(Face(710, 330, 44, 24))
            .Concat(Stick(AnalogStick.Left, 292, 330, 48))
            .Concat(Stick(AnalogStick.Right, 608, 444, 48))
            .Concat(new[]
            {
                R(PhysicalControl.Back, 420, 254, 26, 12, 5, 0, -24, "front"),
                R(PhysicalControl.Start, 554, 248, 26, 24, 6, 0, -28, "front"),
                C(PhysicalControl.Guide, 556, 330, 15, 0, 30),
                R(PhysicalControl.Misc1, 432, 318, 24, 24, 4, 0, -24, "front"),
            }).ToArray(),
        new[] { new DiagramStick(AnalogStick.Left, 292, 330, 48), new DiagramStick(AnalogStick.Right, 608, 444, 48) },
        true);

    /// <summary>
    /// Inset(false, false) keeps only the two shoulders, and no Stick group is added, so there are
    /// no stick presses and the stick list is empty. The detail path surrounds the face buttons
    /// centred at (750, 412).
    /// </summary>
    public static readonly ControllerDiagram Snes = new(
        "snes", "SNES-style controller",
        new[]
        {
            "M 262 232 C 362 232 402 262 500 262 C 598 262 638 232 738 232 C 858 232 930 322 930 412 C 930 512 850 592 738 592 C 638 592 598 562 500 562 C 402 562 362 592 262 592 C 150 592 70 512 70 412 C 70 322 142 232 262 232 Z",
        },
        new[] { "M 656 338 C 700 300 820 300 840 330 C 860 360 860 466 840 494 C 800 532 700 520 660 488 C 630 460 630 362 656 338 Z" },
        Inset(false, false)
            .Concat(Dpad(252, 412, 40, 34))
            .Concat(Face(750, 412, 58, 30))
            .Concat(new[]
            {
                R(PhysicalControl.Back, 420, 404, 62, 22, 11, 0, 34, "front"),
                R(PhysicalControl.Start, 518, 404, 62, 22, 11, 0, 34, "front"),
                C(PhysicalControl.Guide, 500, 330, 13, 0, -26),
            }).ToArray(),
        System.Array.Empty<DiagramStick>(),
        true);

    /// <summary>
    /// Inset(true, false) gives triggers and shoulders but no paddles. The sticks sit low, between
    /// the d-pad and the face buttons.
    /// </summary>
    public static readonly ControllerDiagram Sn30Pro = new(
        "sn30pro", "8BitDo SN30 Pro-style controller",
        new[]
        {
            "M 252 216 C 352 216 402 246 500 246 C 598 246 648 216 748 216 C 868 216 940 300 940 400 C 940 520 902 640 822 650 C 762 656 722 622 682 602 C 622 576 582 572 500 572 C 418 572 378 576 318 602 C 278 622 238 656 178 650 C 98 640 60 520 60 400 C 60 300 132 216 252 216 Z",
        },
        new[] { "M 680 318 C 720 286 812 286 834 312 C 856 340 856 426 834 452 C 800 484 718 476 684 450 C 656 426 656 340 680 318 Z" },
        Inset(true, false)
            .Concat(Dpad(242, 372, 36, 32))
            .Concat(Face(758, 372, 50, 27))
            .Concat(Stick(AnalogStick.Left, 400, 500, 42))
            .Concat(Stick(AnalogStick.Right, 600, 500, 42))
            .Concat(new[]
            {
                R(PhysicalControl.Back, 420, 318, 54, 20, 10, 0, -26, "front"),
                R(PhysicalControl.Start, 526, 318, 54, 20, 10, 0, -26, "front"),
                C(PhysicalControl.Guide, 500, 392, 14, 0, 26),
                C(PhysicalControl.Misc1, 500, 300, 10, 0, -22),
            }).ToArray(),
        new[] { new DiagramStick(AnalogStick.Left, 400, 500, 42), new DiagramStick(AnalogStick.Right, 600, 500, 42) },
        true);

    /// <summary>
    /// This is the fallback returned by Get. It has every control group, including a Touchpad above
    /// Back and Start, and no detail paths.
    /// </summary>
    public static readonly ControllerDiagram Generic = new(
        "generic", "Generic controller",
        new[]
        {
            "M 182 222 L 818 222 C 898 222 940 282 940 362 L 940 520 C 940 600 880 642 800 642 L 200 642 C 120 642 60 600 60 520 L 60 362 C 60 282 102 222 182 222 Z",
        },
        System.Array.Empty<string>(),
        Inset(true, true)
            .Concat(Dpad(232, 372))
            .Concat(Face(768, 372, 46, 25))
            .Concat(Stick(AnalogStick.Left, 392, 522, 46))
            .Concat(Stick(AnalogStick.Right, 608, 522, 46))
            .Concat(new[]
            {
                R(PhysicalControl.Back, 418, 300, 50, 20, 10, 0, -26, "front"),
                R(PhysicalControl.Start, 532, 300, 50, 20, 10, 0, -26, "front"),
                C(PhysicalControl.Guide, 500, 378, 18, 0, 30),
                C(PhysicalControl.Misc1, 500, 440, 10, 0, 22),
                R(PhysicalControl.Touchpad, 440, 250, 120, 30, 8, 0, -22, "front"),
            }).ToArray(),
        new[] { new DiagramStick(AnalogStick.Left, 392, 522, 46), new DiagramStick(AnalogStick.Right, 608, 522, 46) },
        true);

    /// <summary>
    /// The sticks sit above the d-pad and face buttons at the far edges, outside the central detail
    /// rectangle that spans x 262 to 738. Back and Start are beside its top corners, and Guide and
    /// Misc1 beside its bottom corners.
    /// </summary>
    public static readonly ControllerDiagram Handheld = new(
        "handheld", "Handheld PC",
        new[]
        {
            "M 120 222 L 880 222 C 950 222 986 272 986 342 L 986 560 C 986 630 942 662 880 662 L 120 662 C 58 662 14 630 14 560 L 14 342 C 14 272 50 222 120 222 Z",
        },
        new[] { "M 262 262 L 738 262 L 738 600 L 262 600 Z" },
        Inset(true, true)
            .Concat(Dpad(140, 492, 30, 28))
            .Concat(Face(860, 492, 40, 21))
            .Concat(Stick(AnalogStick.Left, 140, 340, 40))
            .Concat(Stick(AnalogStick.Right, 860, 340, 40))
            .Concat(new[]
            {
                C(PhysicalControl.Back, 228, 270, 13, 0, -24),
                C(PhysicalControl.Start, 772, 270, 13, 0, -24),
                C(PhysicalControl.Guide, 228, 620, 14, 0, 24),
                C(PhysicalControl.Misc1, 772, 620, 12, 0, 24),
            }).ToArray(),
        new[] { new DiagramStick(AnalogStick.Left, 140, 340, 40), new DiagramStick(AnalogStick.Right, 860, 340, 40) },
        true);

    /// <summary>
    /// Static initializers run in declaration order, so this list must stay after every diagram it
    /// names; placed earlier, it would hold nulls. Get searches it in this order.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<ControllerDiagram> All = new[]
    { Xbox, PlayStation, Switch, Snes, Sn30Pro, Generic, Handheld };
}
