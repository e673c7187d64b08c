namespace Companion.Launcher.Input;

// The device layer the dialog is written against.
public interface IControllerBackend : IDisposable
{
    string Name { get; }

    // True when the backend does not read real devices.
    bool IsSimulated { get; }

    // False when the device layer is unavailable; the session then reports no
    // devices rather than failing.
    bool Available { get; }

    string? UnavailableReason { get; }

    IReadOnlyList<ControllerDeviceInfo> Poll();

    /// <summary>
    /// Null when the instance has no reading. The session then reports no state.
    /// </summary>
    ControllerState? State(string instanceId);

    // Strengths are normalized 0..1 whatever the hardware's native range is.
    bool Rumble(string instanceId, double low, double high, int milliseconds);

    /// <summary>
    /// Called by the host to pause device access.
    /// </summary>
    void Suspend();
}
