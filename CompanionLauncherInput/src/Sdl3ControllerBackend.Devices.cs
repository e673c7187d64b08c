using System.Globalization;
using System.Text;

namespace Companion.Launcher.Input;

public sealed partial class Sdl3ControllerBackend
{
    /// <summary>
    /// The game's own folders are searched first, then the launcher's, where the build copies
    /// libSDL3.so.
    /// </summary>
    public unsafe Sdl3ControllerBackend(IEnumerable<string> searchDirectories)
    {
        // BaseDirectory is appended last and the first file that loads ends the search, so a copy
        // in a game folder wins over the launcher's.
        foreach (var directory in searchDirectories.Append(AppContext.BaseDirectory))
        {
            if (NativeLibrary.TryLoad(Path.Combine(directory, "libSDL3.so"), out library))
            {
                break;
            }
        }
        // Still zero only when no folder held a libSDL3.so that would load.
        if (library == IntPtr.Zero)
        {
            UnavailableReason = "SDL3 (libSDL3.so) was not found beside the launcher or the game.";
            return;
        }
        try
        {
            // A library lacking one of the needed exports leaves the backend unavailable instead
            // of failing the constructor.
            Bind();
        }
        catch (EntryPointNotFoundException exception)
        {
            UnavailableReason = exception.Message;
            return;
        }
        // The launcher window is not an SDL window, so pads must keep reporting while it has focus.
        fixed (byte* name = Utf8("SDL_JOYSTICK_ALLOW_BACKGROUND_EVENTS"), value = Utf8("1"))
        {
            setHint(name, value);
        }
        // If this fails, Poll returns nothing and no pad is ever opened, so State gives null and
        // Rumble gives false.
        initialized = init(InitGamepad) != 0;
        if (!initialized)
        {
            UnavailableReason = "SDL3 could not start its gamepad support: " + Text(getError());
        }
    }

    /// <summary>
    /// Opens pads as they appear and closes those that went away, in SDL's order.
    /// </summary>
    public unsafe IReadOnlyList<ControllerDeviceInfo> Poll()
    {
        if (!initialized)
        {
            return [];
        }
        updateGamepads();
        int count;
        var ids = getGamepads(&count);
        var present = new List<uint>();
        for (var index = 0; index < count; index++)
        {
            present.Add(ids[index]);
        }
        // The ids were copied into present first. SDL's array must not be read after this free.
        free(ids);
        // ToList takes a snapshot, because removing from open while enumerating its keys would
        // throw.
        foreach (var gone in open.Keys.Except(present).ToList())
        {
            closeGamepad(open[gone]);
            open.Remove(gone);
            info.Remove(gone);
        }
        foreach (var id in present.Where(id => !open.ContainsKey(id)))
        {
            var pad = openGamepad(id);
            // A pad that fails to open stays out of open and is tried again on the next Poll. A
            // repeated id is skipped once its first copy is open.
            if (pad != IntPtr.Zero)
            {
                open[id] = pad;
                info[id] = Describe(pad);
            }
        }
        return ControllerIdentifier.Deduplicate(present.Where(info.ContainsKey).Select(id => info[id]));
    }

    /// <summary>
    /// Reads the state SDL held at the last Poll. SDL's button numbers 0-20 are PhysicalControl's.
    /// </summary>
    public unsafe ControllerState? State(string instanceId)
    {
        // NumberStyles.None accepts digits only, so a sign or surrounding space finds no pad.
        if (!uint.TryParse(instanceId, NumberStyles.None, CultureInfo.InvariantCulture, out var id) || !open.TryGetValue(id, out var pad))
        {
            return null;
        }
        ControllerState state = new()
        {
            LeftX = NormalizeAxis(axis(pad, 0)),
            LeftY = NormalizeAxis(axis(pad, 1)),
            RightX = NormalizeAxis(axis(pad, 2)),
            RightY = NormalizeAxis(axis(pad, 3)),
            LeftTrigger = NormalizeAxis(axis(pad, 4)),
            RightTrigger = NormalizeAxis(axis(pad, 5))
        };
        for (var index = 0; index < state.Buttons.Length; index++)
        {
            state.Buttons[index] = button(pad, index) != 0;
        }
        return state;
    }

    public unsafe bool Rumble(string instanceId, double low, double high, int milliseconds) =>
        uint.TryParse(instanceId, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && open.TryGetValue(id, out var pad)
        && rumble(pad, Motor(low), Motor(high), (uint)milliseconds) != 0;

    /// <summary>
    /// Closes every pad so the game can have them; the next Poll opens them again.
    /// </summary>
    public unsafe void Suspend()
    {
        foreach (var pad in open.Values)
        {
            closeGamepad(pad);
        }
        // Clearing info as well keeps Poll from reporting pads that are no longer open.
        open.Clear();
        info.Clear();
    }

    /// <summary>
    /// The library stays loaded: SDL may still have threads running in it.
    /// </summary>
    public unsafe void Dispose()
    {
        // Pads are closed before gamepad support is shut down.
        Suspend();
        if (initialized)
        {
            quitSubSystem(InitGamepad);
            // Reset so a second Dispose skips quitSubSystem and Poll returns nothing.
            initialized = false;
        }
    }

    private unsafe ControllerDeviceInfo Describe(IntPtr pad)
    {
        var id = instanceId(pad);
        // 32 hex characters plus the terminating NUL.
        var guid = stackalloc byte[33];
        guidToString(guidForId(id), guid, 33);
        var type = gamepadType(pad);
        var props = properties(pad);
        bool Button(int value) => hasButton(pad, value) != 0;
        bool Flag(string name)
        {
            fixed (byte* text = Utf8(name))
            {
                return booleanProperty(props, text, 0) != 0;
            }
        }
        return new ControllerDeviceInfo(
            id.ToString(CultureInfo.InvariantCulture),
            Text(gamepadName(pad)) ?? "",
            vendor(pad),
            product(pad),
            Text(guid) ?? "",
            type >= 0 && type < TypeNames.Length ? TypeNames[type] : TypeNames[0],
            connectionState(pad) switch { 1 => "wired", 2 => "wireless", _ => "unknown" },
            Text(serial(pad)),
            productVersion(pad),
            Reported: new ControllerCapabilities(
                hasAxis(pad, 0) != 0, hasAxis(pad, 2) != 0, hasAxis(pad, 4) != 0, false,
                Button(5), Button(15), Button(20), Button(16), Button(7), Button(18)),
            Rumble: Flag("SDL.joystick.cap.rumble"),
            TriggerRumble: Flag("SDL.joystick.cap.trigger_rumble"),
            PlayerIndex: playerIndex(pad));
    }

    /// <summary>
    /// Example: 0.5 gives 32767.5, which Math.Round takes to the even 32768. Values outside 0 to 1
    /// are clamped first.
    /// </summary>
    private static ushort Motor(double strength) => (ushort)Math.Round(Math.Clamp(strength, 0, 1) * ushort.MaxValue);

    /// <summary>
    /// The trailing NUL makes the bytes a C string that SDL can read through a fixed pointer.
    /// </summary>
    private static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text + "\0");
}
