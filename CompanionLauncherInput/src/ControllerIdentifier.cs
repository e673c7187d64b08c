/*
 * Picks a button layout id for a connected controller and explains how sure it is, choosing in
 * turn among a saved manual choice, a vendor/product ID table, Steam virtual handling, the 8BitDo
 * vendor ID, keywords in the device name and the input system's reported type, falling back to
 * "generic". FromName and FromBackendType are the name and type matchers that Identify uses. Slug
 * turns a name into a short lowercase hyphenated key. Deduplicate drops repeated reports of the
 * same physical device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Companion.Launcher.Core;

namespace Companion.Launcher.Input;

public static class ControllerIdentifier
{
    /// <summary>
    /// Maps an exact USB vendor/product pair to a layout id and a note shown to the user. The note
    /// text also sets confidence: only the entry holding SharedXboxIdNote is reported as Ambiguous,
    /// and every other entry is Exact.
    /// </summary>
    static readonly Dictionary<(ushort vendor, ushort product), (string layoutId, string note)> Known =
        new()
        {
            [(0x045E, 0x028E)] = ("xbox360", SharedXboxIdNote),
            [(0x045E, 0x0719)] = ("xbox360", "Xbox 360 Wireless Receiver."),
            [(0x045E, 0x02D1)] = ("xbox", "Microsoft Xbox One Controller."),
            [(0x045E, 0x02DD)] = ("xbox", "Microsoft Xbox One Controller."),
            [(0x045E, 0x02EA)] = ("xbox", "Microsoft Xbox One S Controller."),
            [(0x045E, 0x0B12)] = ("xbox", "Microsoft Xbox Series X|S Controller."),
            [(0x045E, 0x0B13)] = ("xbox", "Microsoft Xbox Series X|S Controller (Bluetooth)."),
            [(0x045E, 0x02E3)] = ("xbox-elite", "Microsoft Xbox Elite Controller."),
            [(0x045E, 0x0B00)] = ("xbox-elite", "Microsoft Xbox Elite Series 2 Controller."),
            [(0x054C, 0x0268)] = ("playstation3", "Sony DualShock 3."),
            [(0x054C, 0x05C4)] = ("playstation4", "Sony DualShock 4."),
            [(0x054C, 0x09CC)] = ("playstation4", "Sony DualShock 4 (second revision)."),
            [(0x054C, 0x0CE6)] = ("dualsense", "Sony DualSense."),
            [(0x054C, 0x0DF2)] = ("dualsense-edge", "Sony DualSense Edge."),
            [(0x057E, 0x2009)] = ("switch-pro", "Nintendo Switch Pro Controller."),
            [(0x057E, 0x2006)] = ("joycon-single", "Nintendo Joy-Con (L)."),
            [(0x057E, 0x2007)] = ("joycon-single", "Nintendo Joy-Con (R)."),
            [(0x28DE, 0x1205)] = ("steam-deck", "Valve Steam Deck built-in controls."),
            [(0x2DC8, 0x6001)] = ("8bitdo-sn30pro", "8BitDo SN30 Pro in D-input mode."),
            [(0x2DC8, 0x6002)] = ("8bitdo-sn30pro", "8BitDo SN30 Pro+ in D-input mode."),
        };

    public const string SharedXboxIdNote =
        "This is Microsoft's Xbox 360 USB ID. Many third-party controllers (8BitDo pads in X-input mode, for example) report the same ID, so the printed labels can differ. If they do, choose your controller from the layout menu; the choice is saved for this device.";

    /// <summary>
    /// A manual layout wins only when it is not "auto" and names a layout that exists; an unknown
    /// saved id falls through to detection. FromName runs before the table lookup because its
    /// result can override the shared Xbox 360 entry. Steam virtual and 8BitDo devices missing from
    /// the table still get a layout, but their confidence is never Exact.
    /// </summary>
    public static ControllerIdentification Identify(ControllerDeviceInfo device, string? manualLayoutId = null)
    {
        if (manualLayoutId is not null
            && manualLayoutId != "auto"
            && ControllerLayouts.Exists(manualLayoutId))
        {
            return new ControllerIdentification(manualLayoutId, IdentificationConfidence.Manual, "Chosen by you and saved for this controller.");
        }

        var name = device.Name ?? "";
        var fromName = FromName(name);

        if (Known.TryGetValue((device.Vendor, device.Product), out var known))
        {
            // Clone pads reuse 045E:028E, so a name pointing elsewhere wins: an ID of 045E:028E
            // with the name "DualSense Wireless Controller" gives "dualsense" as Likely rather
            // than "xbox360" as Ambiguous.
            if (known.layoutId == "xbox360" && device.Product == 0x028E && fromName is not null and not "xbox360")
            {
                return new ControllerIdentification(
                    fromName,
                    IdentificationConfidence.Likely,
                    $"The device reports Microsoft's shared Xbox 360 ID but calls itself \"{name}\".");
            }

            return new ControllerIdentification(
                known.layoutId,
                known.note == SharedXboxIdNote ? IdentificationConfidence.Ambiguous : IdentificationConfidence.Exact,
                known.note);
        }

        if (device.IsSteamVirtual)
        {
            // The name is preferred over the backend type, and "xbox" is the last default when
            // neither is recognised.
            var underlying = FromBackendType(device.BackendType) ?? "xbox";
            return new ControllerIdentification(
                fromName ?? underlying,
                IdentificationConfidence.Ambiguous,
                "Steam Input virtual controller: Steam is translating another controller. Its labels follow the type Steam reports; choose your controller if they look wrong, or turn Steam Input off for this game.");
        }

        if (device.Vendor == 0x2DC8)
        {
            return new ControllerIdentification(
                fromName ?? "8bitdo-sn30pro",
                fromName is null ? IdentificationConfidence.Ambiguous : IdentificationConfidence.Likely,
                "8BitDo vendor ID. 8BitDo makes several layouts; confirm your model in the layout menu if needed.");
        }

        if (fromName is not null)
        {
            return new ControllerIdentification(fromName, IdentificationConfidence.Likely, $"Recognised from the name \"{name}\".");
        }

        var byType = FromBackendType(device.BackendType);
        if (byType is not null)
        {
            return new ControllerIdentification(byType, IdentificationConfidence.Likely, $"The input system reports a {device.BackendType} controller.");
        }

        return new ControllerIdentification("generic", IdentificationConfidence.Unknown,
            "Unrecognised controller. Buttons are shown by position; choose a layout if you know it.");
    }

    /// <summary>
    /// The order of the checks matters because earlier matches shadow later ones. "dualsense edge"
    /// must precede "dualsense", "switch 2" with "pro" must precede "switch pro", and "xbox 360"
    /// and the Elite check must precede plain "xbox". Matching is case-insensitive substring
    /// search, so "ps4" also matches inside longer words.
    /// </summary>
    public static string? FromName(string name)
    {
        var text = name.ToLowerInvariant();
        bool has(params string[] words) => words.All(text.Contains);

        // Any 8BitDo name is settled here. If no model keyword is found it returns null, even when
        // the name also contains words such as "xbox".
        if (has("8bitdo") || has("sn30") || has("8bit do"))
        {
            if (text.Contains("sn30 pro") || text.Contains("sn30pro") || text.Contains("sn30 pro+"))
            {
                return text.Contains("usb") || text.Contains("wired") ? "8bitdo-sn30pro-usb" : "8bitdo-sn30pro";
            }

            if (text.Contains("sn30"))
            {
                return "8bitdo-sn30";
            }

            if (text.Contains("snes") || text.Contains("sfc"))
            {
                return "snes";
            }

            return null;
        }

        if (has("dualsense edge"))
        {
            return "dualsense-edge";
        }

        if (has("dualsense"))
        {
            return "dualsense";
        }

        if (has("dualshock 4") || has("ps4"))
        {
            return "playstation4";
        }

        if (has("dualshock 3") || has("playstation(r)3") || has("ps3"))
        {
            return "playstation3";
        }

        if (has("switch 2") && has("pro"))
        {
            return "switch2-pro";
        }

        if (has("joy-con") && (has("(l/r)") || has("pair") || has("dual")))
        {
            return "joycon-pair";
        }

        if (has("joy-con"))
        {
            return "joycon-single";
        }

        // && binds tighter than ||, so "switch pro" alone is enough, and "nintendo" is required
        // only alongside "pro controller".
        if (has("nintendo") && has("pro controller") || has("switch pro"))
        {
            return "switch-pro";
        }

        if (has("snes") || has("super nintendo") || has("super famicom"))
        {
            return "snes";
        }

        if (has("steam deck"))
        {
            return "steam-deck";
        }

        if (has("rog ally"))
        {
            return "rog-ally";
        }

        if (has("xbox 360"))
        {
            return "xbox360";
        }

        if (has("elite") && has("xbox"))
        {
            return "xbox-elite";
        }

        if (has("xbox"))
        {
            return "xbox";
        }

        return null;
    }

    /// <summary>
    /// Comparison ignores case because the type is upper-cased first. Any type not listed, such as
    /// a generic or unknown type, gives null.
    /// </summary>
    public static string? FromBackendType(string type) =>
        type.ToUpperInvariant() switch
        {
            "XBOX360" => "xbox360",
            "XBOXONE" => "xbox",
            "PS3" => "playstation3",
            "PS4" => "playstation4",
            "PS5" => "dualsense",
            "NINTENDO_SWITCH_PRO" => "switch-pro",
            "NINTENDO_SWITCH_JOYCON_PAIR" => "joycon-pair",
            "NINTENDO_SWITCH_JOYCON_LEFT" or "NINTENDO_SWITCH_JOYCON_RIGHT" => "joycon-single",
            _ => null,
        };

    /// <summary>
    /// Lowercases the name and turns every character that is not an ASCII letter or digit into '-',
    /// including accented letters. Splitting on '-' with empty entries removed collapses runs of
    /// dashes and trims them from both ends. For example, "8BitDo SN30 Pro+" becomes
    /// "8bitdo-sn30-pro-" and then "8bitdo-sn30-pro".
    /// </summary>
    public static string Slug(string name)
    {
        var cleaned = new string((name ?? "").ToLowerInvariant().Select(character => char.IsAsciiLetterOrDigit(character) ? character : '-').ToArray());
        var collapsed = string.Join('-', cleaned.Split('-', StringSplitOptions.RemoveEmptyEntries));
        // Caps the key at 48 characters and trims again so the cut does not leave a trailing dash.
        // A name with no usable characters becomes "unnamed".
        if (collapsed.Length > 48)
        {
            collapsed = collapsed[..48].TrimEnd('-');
        }

        return collapsed.Length > 0 ? collapsed : "unnamed";
    }

    /// <summary>
    /// Keeps the first of each group of duplicates and preserves input order. A device is dropped
    /// if its InstanceId was already kept, or if it has a non-empty serial matching a kept device
    /// that has the same HardwareId. Devices without a serial are compared by InstanceId only.
    /// </summary>
    public static IReadOnlyList<ControllerDeviceInfo> Deduplicate(IEnumerable<ControllerDeviceInfo> devices)
    {
        var results = new List<ControllerDeviceInfo>();
        foreach (var device in devices)
        {
            if (results.Any(existing => existing.InstanceId == device.InstanceId))
            {
                continue;
            }

            if (device.Serial is { Length: > 0 } serial
                && results.Any(existing => existing.Serial == serial && existing.HardwareId == device.HardwareId))
            {
                continue;
            }

            results.Add(device);
        }

        return results;
    }
}
