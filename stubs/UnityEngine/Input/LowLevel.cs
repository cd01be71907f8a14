// Stand-in for the Input System's UnityEngine.InputSystem.LowLevel: gamepad buttons and the events of InputSystem.onEvent.
namespace UnityEngine.InputSystem.LowLevel;

public enum GamepadButton
{
    DpadUp = 0, DpadDown = 1, DpadLeft = 2, DpadRight = 3, North = 4, East = 5, South = 6, West = 7,
    LeftStick = 8, RightStick = 9, LeftShoulder = 10, RightShoulder = 11, Start = 12, Select = 13,
    LeftTrigger = 32, RightTrigger = 33
}

public interface IInputEventTypeInfo { }

// The whole state of a device, sent when the host changed it.
public struct StateEvent : IInputEventTypeInfo { }

public struct DeltaStateEvent : IInputEventTypeInfo { }

// Points at an event in flight: its device and a copy of the state it carries, which handlers may change.
public readonly struct InputEventPtr
{
    internal InputEventPtr(InputDevice device, float[] state) { this.device = device; this.state = state; }
    internal readonly InputDevice device;
    internal readonly float[] state;
    public bool valid => state != null;
    public int deviceId => device?.deviceId ?? 0;
    public bool IsA<TOtherEvent>() where TOtherEvent : struct, IInputEventTypeInfo => valid && typeof(TOtherEvent) == typeof(StateEvent);
}
