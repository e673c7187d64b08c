/*
 * Provides in-memory controllers, driven entirely by the caller, behind the same backend
 * interface. Connect returns the live state object that the caller mutates. State hands out clones
 * of that object, and rumble requests are recorded instead of sent anywhere.
 */
namespace Companion.Launcher.Input;

public sealed class SimulatedControllerBackend : IControllerBackend
{
    private readonly Dictionary<string, (ControllerDeviceInfo Info, ControllerState State)> devices = [];

    public string Name => "Simulated controllers";

    public bool IsSimulated => true;

    public bool Available => true;

    public string? UnavailableReason => null;

    public List<(string Id, double Low, double High, int Milliseconds)> RumbleLog { get; } = [];

    public ControllerState Connect(ControllerDeviceInfo info)
    {
        ControllerState state = new();
        // Connecting an id that is already present replaces both its info and its state, so any
        // state object returned earlier for that id no longer affects readings.
        devices[info.InstanceId] = (info, state);
        return state;
    }

    public void Disconnect(string instanceId) => devices.Remove(instanceId);

    public IReadOnlyList<ControllerDeviceInfo> Poll() => ControllerIdentifier.Deduplicate(devices.Values.Select(value => value.Info));

    /// <summary>
    /// Returns a clone, so a caller cannot change the simulated device through the result.
    /// </summary>
    public ControllerState? State(string instanceId) => devices.TryGetValue(instanceId, out var value) ? value.State.Clone() : null;

    public bool Rumble(string instanceId, double low, double high, int milliseconds)
    {
        // A request is logged only for a connected device whose info allows rumble. Unknown ids
        // and devices without rumble return false and leave the log unchanged.
        if (!devices.TryGetValue(instanceId, out var value) || !value.Info.Rumble)
        {
            return false;
        }
        RumbleLog.Add((instanceId, low, high, milliseconds));
        return true;
    }

    public void Suspend()
    {
    }

    public void Dispose()
    {
    }
}
