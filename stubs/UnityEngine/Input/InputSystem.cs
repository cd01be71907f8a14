// Stand-in for the Input System's UnityEngine.InputSystem: controls, devices and the per-frame state the host sets.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem;

public abstract class InputControl
{
    private readonly List<InputControl> m_Children = new();

    internal InputControl(string name, InputControl parent)
    {
        this.name = name;
        this.parent = parent;
        device = parent?.device ?? (InputDevice)this;
        // In this stub, displayName is the control's name with its first letter upper-cased
        // (buttonSouth gives ButtonSouth), while the Input System takes display names from the
        // device layout and falls back to the name.
        displayName = name.Length > 0 ? char.ToUpperInvariant(name[0]) + name.Substring(1) : name;
        if (parent == null) return;
        parent.m_Children.Add(this);
        device.Register(this);
    }

    public string name { get; }
    public string displayName { get; internal set; }
    public string layout { get; internal set; }
    public bool synthetic { get; internal set; }
    public InputDevice device { get; }
    public InputControl parent { get; }
    public string path => parent == null ? "/" + name : parent.path + "/" + name;
    public ReadOnlyArray<InputControl> children => new(m_Children);
    public abstract object ReadValueAsObject();
    public override string ToString() => $"{layout}:{path}";

    // The control at a path below this one ("dpad/up"), matched without case.
    internal InputControl Find(string relative)
    {
        InputControl at = this;
        foreach (var part in relative.Split('/'))
            if ((at = at.m_Children.Find(c => string.Equals(c.name, part, StringComparison.OrdinalIgnoreCase))) == null) return null;
        return at;
    }
}

public abstract class InputControl<TValue> : InputControl where TValue : struct
{
    internal InputControl(string name, InputControl parent) : base(name, parent) { }

    public TValue ReadValue() => Read(device.state);
    public override object ReadValueAsObject() => ReadValue();

    public bool ReadValueFromEvent(InputEventPtr inputEvent, out TValue value)
    {
        bool mine = inputEvent.valid && inputEvent.device == device;
        value = mine ? Read(inputEvent.state) : default;
        return mine;
    }

    public void WriteValueIntoEvent(TValue value, InputEventPtr eventPtr)
    {
        if (eventPtr.valid && eventPtr.device == device) Write(eventPtr.state, value);
    }

    internal abstract TValue Read(float[] state);
    internal abstract void Write(float[] state, TValue value);
}

// A device's state is a row of floats: what this frame reads, what the last frame read, and what the host set.
public class InputDevice : InputControl
{
    private static int s_NextId = 1;
    private readonly List<InputControl> m_All = new();
    internal float[] state = new float[0], previous = new float[0], host = new float[0], sent = new float[0];

    internal InputDevice(string name, string layout, string displayName) : base(name, null)
    {
        this.layout = layout;
        this.displayName = displayName;
        // Ids here count up from 1 as devices are constructed, so every device has one at once;
        // the Input System instead gives a device its id when the device is added to the system.
        deviceId = s_NextId++;
    }

    public int deviceId { get; }
    public ReadOnlyArray<InputControl> allControls => new(m_All);
    public override object ReadValueAsObject() => null;

    internal void Register(InputControl control) => m_All.Add(control);

    internal int Slot()
    {
        int slot = state.Length;
        Array.Resize(ref state, slot + 1);
        Array.Resize(ref previous, slot + 1);
        Array.Resize(ref host, slot + 1);
        Array.Resize(ref sent, slot + 1);
        return slot;
    }

    // Start of a frame: keep the old state, then send what the host changed as one state event.
    internal void Roll()
    {
        Array.Copy(state, previous, state.Length);
        if (new ReadOnlySpan<float>(host).SequenceEqual(sent)) return;
        Array.Copy(host, sent, host.Length);
        var data = (float[])host.Clone();
        InputSystem.Raise(new InputEventPtr(this, data), this);
        Array.Copy(data, state, data.Length);
    }

    // Host values that take effect at once (the pointer position), with no event.
    internal void SetNow(InputControl<float> control, float value)
    {
        control.Write(state, value);
        control.Write(host, value);
        control.Write(sent, value);
    }

    internal void Clear()
    {
        Array.Clear(state, 0, state.Length);
        Array.Clear(previous, 0, previous.Length);
        Array.Clear(host, 0, host.Length);
        Array.Clear(sent, 0, sent.Length);
    }
}
