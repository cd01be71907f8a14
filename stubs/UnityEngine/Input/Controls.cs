// Stand-in for the Input System's UnityEngine.InputSystem.Controls: buttons, axes, keys, sticks and the d-pad.
using System;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem.Controls;

// One float of the device state, or a value derived from other controls.
public class AxisControl : InputControl<float>
{
    internal readonly int slot = -1;
    internal readonly Func<float[], float> derive;

    internal AxisControl(string name, InputControl parent, Func<float[], float> derive = null) : base(name, parent)
    {
        this.derive = derive;
        if (derive == null) slot = device.Slot();
    }

    internal override float Read(float[] state) => derive != null ? derive(state) : state[slot];
    internal override void Write(float[] state, float value) { if (derive == null) state[slot] = value; }
}

// Pressed at half travel; "this frame" compares with the state the previous frame ended with.
public class ButtonControl : AxisControl
{
    internal ButtonControl(string name, InputControl parent, Func<float[], float> derive = null) : base(name, parent, derive) { }

    public float pressPoint => 0.5f;
    public bool IsValueConsideredPressed(float value) => value >= pressPoint;
    public bool isPressed => Held();
    public bool wasPressedThisFrame => Down();
    public bool wasReleasedThisFrame => Up();

    // Unpatched reads for the legacy Input and the actions.
    internal bool Held() => IsValueConsideredPressed(Read(device.state));
    internal bool Down() => Held() && !IsValueConsideredPressed(Read(device.previous));
    internal bool Up() => !Held() && IsValueConsideredPressed(Read(device.previous));
}

public class KeyControl : ButtonControl
{
    internal KeyControl(string name, InputControl parent, Key key, Func<float[], float> derive = null) : base(name, parent, derive) { keyCode = key; }
    public Key keyCode { get; }
}

public class Vector2Control : InputControl<Vector2>
{
    internal Vector2Control(string name, InputControl parent, bool derived = false) : base(name, parent)
    {
        if (derived) return;
        x = new AxisControl("x", this);
        y = new AxisControl("y", this);
    }

    public AxisControl x { get; protected set; }
    public AxisControl y { get; protected set; }
    internal override Vector2 Read(float[] state) => new Vector2(x.Read(state), y.Read(state));
    internal override void Write(float[] state, Vector2 value) { x.Write(state, value.x); y.Write(state, value.y); }
}

// A stick: x and y in the state, its four directions read from them.
public class StickControl : Vector2Control
{
    internal StickControl(string name, InputControl parent) : base(name, parent)
    {
        AxisControl ax = x, ay = y;
        up = new ButtonControl("up", this, s => Math.Max(0, ay.Read(s)));
        down = new ButtonControl("down", this, s => Math.Max(0, -ay.Read(s)));
        left = new ButtonControl("left", this, s => Math.Max(0, -ax.Read(s)));
        right = new ButtonControl("right", this, s => Math.Max(0, ax.Read(s)));
    }

    public ButtonControl up { get; }
    public ButtonControl down { get; }
    public ButtonControl left { get; }
    public ButtonControl right { get; }
}

// The d-pad: four buttons in the state, x and y read from them.
public class DpadControl : Vector2Control
{
    internal DpadControl(string name, InputControl parent) : base(name, parent, derived: true)
    {
        up = new ButtonControl("up", this);
        down = new ButtonControl("down", this);
        left = new ButtonControl("left", this);
        right = new ButtonControl("right", this);
        ButtonControl u = up, d = down, l = left, r = right;
        x = new AxisControl("x", this, s => r.Read(s) - l.Read(s));
        y = new AxisControl("y", this, s => u.Read(s) - d.Read(s));
    }

    public ButtonControl up { get; }
    public ButtonControl down { get; }
    public ButtonControl left { get; }
    public ButtonControl right { get; }
}
