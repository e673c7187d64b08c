/*
 * Reads gamepads through the SDL3 native library by calling its exports through unmanaged function
 * pointers. Bind resolves every export by name from the loaded library handle into the pointer
 * fields, so it must run after the library is loaded and before any pointer is called. Open
 * gamepad handles and their device descriptions are tracked per SDL instance id. The helpers
 * convert native UTF-8 strings and raw axis values into managed values.
 */
using System.Runtime.InteropServices;

namespace Companion.Launcher.Input;

public sealed partial class Sdl3ControllerBackend : IControllerBackend
{
    private const uint InitGamepad = 0x2000;
    /// <summary>
    /// Handle of the loaded native library. Symbol resolves every export against it.
    /// </summary>
    private readonly IntPtr library;
    /// <summary>
    /// Open native gamepad handles, keyed by SDL instance id. The same keys are used in info.
    /// </summary>
    private readonly Dictionary<uint, IntPtr> open = [];
    private readonly Dictionary<uint, ControllerDeviceInfo> info = [];
    /// <summary>
    /// Available reports this flag directly.
    /// </summary>
    private bool initialized;

    /// <summary>
    /// One-byte returns carry success and boolean results. The Cdecl calling convention must match
    /// the native exports, or calls corrupt the stack.
    /// </summary>
    private unsafe delegate* unmanaged[Cdecl]<uint, byte> init;
    private unsafe delegate* unmanaged[Cdecl]<uint, void> quitSubSystem;
    private unsafe delegate* unmanaged[Cdecl]<byte*, byte*, byte> setHint;
    private unsafe delegate* unmanaged[Cdecl]<byte*> getError;
    private unsafe delegate* unmanaged[Cdecl]<void> updateGamepads;
    private unsafe delegate* unmanaged[Cdecl]<int*, uint*> getGamepads;
    private unsafe delegate* unmanaged[Cdecl]<void*, void> free;
    private unsafe delegate* unmanaged[Cdecl]<uint, IntPtr> openGamepad;
    private unsafe delegate* unmanaged[Cdecl]<IntPtr, void> closeGamepad;
    private unsafe delegate* unmanaged[Cdecl]<IntPtr, byte*> gamepadName;
    private unsafe delegate* unmanaged[Cdecl]<IntPtr, ushort> vendor;
    private unsafe delegate* unmanaged[Cdecl]<IntPtr, ushort> product;
    private unsafe delegate* unmanaged[Cdecl]<IntPtr, ushort> productVersion;
    private unsafe delegate* unmanaged[Cdecl]<IntPtr, int> gamepadType;
    private unsafe delegate* unmanaged[Cdecl]<IntPtr, int> connectionState;
    private unsafe delegate* unmanaged[Cdecl]<IntPtr, int> playerIndex;
    private unsafe delegate* unmanaged[Cdecl]<IntPtr, byte*> serial;
    private unsafe delegate* unmanaged[Cdecl]<IntPtr, int, byte> button;
    private unsafe delegate* unmanaged[Cdecl]<IntPtr, int, byte> hasButton;
    private unsafe delegate* unmanaged[Cdecl]<IntPtr, int, byte> hasAxis;
    private unsafe delegate* unmanaged[Cdecl]<IntPtr, int, short> axis;
    private unsafe delegate* unmanaged[Cdecl]<IntPtr, ushort, ushort, uint, byte> rumble;
    private unsafe delegate* unmanaged[Cdecl]<IntPtr, uint> properties;
    private unsafe delegate* unmanaged[Cdecl]<uint, byte*, byte, byte> booleanProperty;
    private unsafe delegate* unmanaged[Cdecl]<uint, Guid16> guidForId;
    private unsafe delegate* unmanaged[Cdecl]<Guid16, byte*, int, void> guidToString;
    private unsafe delegate* unmanaged[Cdecl]<IntPtr, uint> instanceId;

    public string Name => "SDL3";

    public bool IsSimulated => false;

    public bool Available => initialized;

    public string? UnavailableReason { get; }

    /// <summary>
    /// NativeLibrary.GetExport throws on the first name it cannot find, so a library missing any
    /// one of these exports fails here, before any pointer is used.
    /// </summary>
    private unsafe void Bind()
    {
        init = (delegate* unmanaged[Cdecl]<uint, byte>)Symbol("SDL_InitSubSystem");
        quitSubSystem = (delegate* unmanaged[Cdecl]<uint, void>)Symbol("SDL_QuitSubSystem");
        setHint = (delegate* unmanaged[Cdecl]<byte*, byte*, byte>)Symbol("SDL_SetHint");
        getError = (delegate* unmanaged[Cdecl]<byte*>)Symbol("SDL_GetError");
        updateGamepads = (delegate* unmanaged[Cdecl]<void>)Symbol("SDL_UpdateGamepads");
        getGamepads = (delegate* unmanaged[Cdecl]<int*, uint*>)Symbol("SDL_GetGamepads");
        free = (delegate* unmanaged[Cdecl]<void*, void>)Symbol("SDL_free");
        openGamepad = (delegate* unmanaged[Cdecl]<uint, IntPtr>)Symbol("SDL_OpenGamepad");
        closeGamepad = (delegate* unmanaged[Cdecl]<IntPtr, void>)Symbol("SDL_CloseGamepad");
        gamepadName = (delegate* unmanaged[Cdecl]<IntPtr, byte*>)Symbol("SDL_GetGamepadName");
        vendor = (delegate* unmanaged[Cdecl]<IntPtr, ushort>)Symbol("SDL_GetGamepadVendor");
        product = (delegate* unmanaged[Cdecl]<IntPtr, ushort>)Symbol("SDL_GetGamepadProduct");
        productVersion = (delegate* unmanaged[Cdecl]<IntPtr, ushort>)Symbol("SDL_GetGamepadProductVersion");
        gamepadType = (delegate* unmanaged[Cdecl]<IntPtr, int>)Symbol("SDL_GetGamepadType");
        connectionState = (delegate* unmanaged[Cdecl]<IntPtr, int>)Symbol("SDL_GetGamepadConnectionState");
        playerIndex = (delegate* unmanaged[Cdecl]<IntPtr, int>)Symbol("SDL_GetGamepadPlayerIndex");
        serial = (delegate* unmanaged[Cdecl]<IntPtr, byte*>)Symbol("SDL_GetGamepadSerial");
        button = (delegate* unmanaged[Cdecl]<IntPtr, int, byte>)Symbol("SDL_GetGamepadButton");
        hasButton = (delegate* unmanaged[Cdecl]<IntPtr, int, byte>)Symbol("SDL_GamepadHasButton");
        hasAxis = (delegate* unmanaged[Cdecl]<IntPtr, int, byte>)Symbol("SDL_GamepadHasAxis");
        axis = (delegate* unmanaged[Cdecl]<IntPtr, int, short>)Symbol("SDL_GetGamepadAxis");
        rumble = (delegate* unmanaged[Cdecl]<IntPtr, ushort, ushort, uint, byte>)Symbol("SDL_RumbleGamepad");
        properties = (delegate* unmanaged[Cdecl]<IntPtr, uint>)Symbol("SDL_GetGamepadProperties");
        booleanProperty = (delegate* unmanaged[Cdecl]<uint, byte*, byte, byte>)Symbol("SDL_GetBooleanProperty");
        guidForId = (delegate* unmanaged[Cdecl]<uint, Guid16>)Symbol("SDL_GetGamepadGUIDForID");
        guidToString = (delegate* unmanaged[Cdecl]<Guid16, byte*, int, void>)Symbol("SDL_GUIDToString");
        instanceId = (delegate* unmanaged[Cdecl]<IntPtr, uint>)Symbol("SDL_GetGamepadID");
    }

    /// <summary>
    /// A null pointer becomes null. Otherwise the string is read as UTF-8 up to its terminating
    /// zero byte.
    /// </summary>
    private static unsafe string? Text(byte* value) => value == null ? null : Marshal.PtrToStringUTF8((IntPtr)value);

    /// <summary>
    /// A 16-byte value type held in a fixed buffer, so it can be passed by value across the native
    /// boundary to guidForId and guidToString.
    /// </summary>
    private unsafe struct Guid16
    {
        public fixed byte Data[16];
    }

    /// <summary>
    /// Looks up an export by name in the loaded library.
    /// </summary>
    private IntPtr Symbol(string name) => NativeLibrary.GetExport(library, name);

    /// <summary>
    /// Twelve names in a fixed order, so an integer index from 0 to 11 selects a name.
    /// </summary>
    private static readonly string[] TypeNames =
    [
        "UNKNOWN", "STANDARD", "XBOX360", "XBOXONE", "PS3", "PS4", "PS5", "NINTENDO_SWITCH_PRO",
        "NINTENDO_SWITCH_JOYCON_LEFT", "NINTENDO_SWITCH_JOYCON_RIGHT", "NINTENDO_SWITCH_JOYCON_PAIR", "GAMECUBE"
    ];

    /// <summary>
    /// Divides by 32767 and clamps, because the negative raw range reaches -32768. For example,
    /// -32768 gives about -1.00003 and is clamped to -1, and 16384 gives about 0.50002, which just
    /// clears the 0.5 stick threshold used by ControllerState.
    /// </summary>
    internal static double NormalizeAxis(short value) => Math.Clamp(value / 32767.0, -1, 1);
}
