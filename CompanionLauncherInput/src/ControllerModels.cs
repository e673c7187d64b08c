/*
 * Records describing a detected controller's device details and the layout chosen for it, with
 * derived id strings.
 */
namespace Companion.Launcher.Input;

public sealed record ControllerDeviceInfo(
    string InstanceId,
    string Name,
    ushort Vendor,
    ushort Product,
    string Guid,
    string BackendType,
    string Connection = "unknown",
    string? Serial = null,
    ushort Version = 0,
    string Api = "SDL3",
    ControllerCapabilities? Reported = null,
    bool Rumble = false,
    bool TriggerRumble = false,
    int PlayerIndex = -1)
{
    /// <summary>
    /// Vendor and product as four-digit lowercase hex; for example, 0x12 and 0xab give "0012:00ab".
    /// </summary>
    public string HardwareId => $"{Vendor:x4}:{Product:x4}";

    // Steam's virtual gamepad.
    public bool IsSteamVirtual => Vendor == 0x28de && Product == 0x11ff;

    // Several identical devices are interchangeable, so they must share one profile.
    public string ProfileKey => HardwareId + ":" + ControllerIdentifier.Slug(Name);
}

public sealed record ControllerIdentification(
    string LayoutId,
    IdentificationConfidence Confidence,
    string Reason)
{
    /// <summary>
    /// Resolved on each access through ControllerLayouts.Get, so an unknown LayoutId yields the
    /// generic layout.
    /// </summary>
    public ControllerLayout Layout => ControllerLayouts.Get(LayoutId);
}
