// Stand-in for the Unity engine's Input System: the controls of a device. A button's state is set by
// the host between frames and published at the start of the next frame, so wasPressedThisFrame and
// wasReleasedThisFrame hold for exactly that one frame. Nothing here is Unity's own code.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        public string name { get; internal set; }
        public InputDevice device { get; internal set; }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();

        internal abstract void Write(TValue value);
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        // What the host set since the last frame; published by BeginFrame.
        internal bool down;
        bool pressedSince, releasedSince;

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        internal void Set(bool value)
        {
            if (value == down) return;
            down = value;
            if (value) pressedSince = true;
            else releasedSince = true;
            device.ButtonChanged(this);
        }

        internal void BeginFrame()
        {
            isPressed = down;
            wasPressedThisFrame = pressedSince;
            wasReleasedThisFrame = releasedSince;
            pressedSince = releasedSince = false;
        }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    /// <summary>Down while any key is down.</summary>
    public class AnyKeyControl : ButtonControl
    {
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 value;

        public override Vector2 ReadValue() => value;

        internal override void Write(Vector2 v) => value = v;
    }

    /// <summary>A stick; its four directions are buttons pressed past half way.</summary>
    public class StickControl : Vector2Control
    {
        internal const float PressPoint = 0.5f;

        public ButtonControl up { get; internal set; }
        public ButtonControl down { get; internal set; }
        public ButtonControl left { get; internal set; }
        public ButtonControl right { get; internal set; }

        internal override void Write(Vector2 v)
        {
            value = v;
            up.Set(v.y >= PressPoint);
            down.Set(-v.y >= PressPoint);
            left.Set(-v.x >= PressPoint);
            right.Set(v.x >= PressPoint);
        }
    }

    /// <summary>The d-pad: four buttons, read together as a direction.</summary>
    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; internal set; }
        public ButtonControl down { get; internal set; }
        public ButtonControl left { get; internal set; }
        public ButtonControl right { get; internal set; }

        public override Vector2 ReadValue() =>
            new Vector2((right.isPressed ? 1f : 0f) - (left.isPressed ? 1f : 0f), (up.isPressed ? 1f : 0f) - (down.isPressed ? 1f : 0f));
    }
}
