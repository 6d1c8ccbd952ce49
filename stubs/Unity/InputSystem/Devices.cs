// Stand-in for the Unity engine's Input System: the keyboard, the mouse and gamepads. There is always
// one keyboard and one mouse; gamepads are those the host connected, the current one being the one
// connected or used last. The host sets their state between frames (EngineHost.Input.cs).
// Nothing here is Unity's own code.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Layouts;

namespace UnityEngine.InputSystem
{
    public class InputDevice : InputControl
    {
        readonly Dictionary<string, InputControl> controls = new Dictionary<string, InputControl>();
        readonly List<ButtonControl> buttons = new List<ButtonControl>();
        bool updatedSince;

        public InputDeviceDescription description { get; internal set; }
        public bool added { get; internal set; }
        public bool wasUpdatedThisFrame { get; private set; }

        /// <summary>A control by its path, e.g. "buttonSouth" or "dpad/up".</summary>
        public InputControl this[string path] => controls[path];

        internal InputDevice()
        {
            name = GetType().Name;
            device = this;
        }

        internal T Add<T>(string path, T control) where T : InputControl
        {
            control.name = path.Substring(path.LastIndexOf('/') + 1);
            control.device = this;
            controls[path] = control;
            if (control is ButtonControl button) buttons.Add(button);
            return control;
        }

        internal StickControl AddStick(string path)
        {
            var stick = Add(path, new StickControl());
            (stick.up, stick.down, stick.left, stick.right) = AddDirections(path);
            return stick;
        }

        internal DpadControl AddDpad(string path)
        {
            var dpad = Add(path, new DpadControl());
            (dpad.up, dpad.down, dpad.left, dpad.right) = AddDirections(path);
            return dpad;
        }

        (ButtonControl, ButtonControl, ButtonControl, ButtonControl) AddDirections(string path) =>
            (Add(path + "/up", new ButtonControl()), Add(path + "/down", new ButtonControl()),
             Add(path + "/left", new ButtonControl()), Add(path + "/right", new ButtonControl()));

        /// <summary>The host changed the device's state.</summary>
        internal virtual void HostChanged() => updatedSince = true;

        internal virtual void ButtonChanged(ButtonControl button) => HostChanged();

        internal virtual void BeginFrame()
        {
            wasUpdatedThisFrame = updatedSince;
            updatedSince = false;
            foreach (ButtonControl b in buttons) b.BeginFrame();
        }
    }

    public class Keyboard : InputDevice
    {
        /// <summary>
        /// Never null in this stub, where the host always holds a keyboard; Unity's
        /// Keyboard.current is null until a keyboard has been added.
        /// </summary>
        public static Keyboard current => InputHost.keyboard;

        readonly KeyControl[] keys;

        internal Keyboard()
        {
            Key[] all = ((Key[])Enum.GetValues(typeof(Key))).Where(k => k != Key.None).ToArray();
            keys = new KeyControl[all.Max(k => (int)k) + 1];
            foreach (Key k in all) keys[(int)k] = Add(k.ToString(), new KeyControl { keyCode = k });
            allKeys = all.Select(k => keys[(int)k]).ToArray();
            anyKey = Add("anyKey", new AnyKeyControl());
        }

        /// <summary>
        /// Key.None or a number outside the table gives null in this stub, unlike Unity's keyboard
        /// indexer, which throws ArgumentOutOfRangeException for such a key.
        /// </summary>
        public KeyControl this[Key key] => (int)key > 0 && (int)key < keys.Length ? keys[(int)key] : null;

        public IReadOnlyList<KeyControl> allKeys { get; }
        public AnyKeyControl anyKey { get; }

        /// <summary>
        /// Only these named key properties exist in this stub, while Unity's Keyboard has one for
        /// every key; any other key is reached through the indexer above.
        /// </summary>
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl yKey => this[Key.Y];
        public KeyControl zKey => this[Key.Z];
        public KeyControl minusKey => this[Key.Minus];
        public KeyControl equalsKey => this[Key.Equals];
        public KeyControl numpadPlusKey => this[Key.NumpadPlus];
        public KeyControl numpadMinusKey => this[Key.NumpadMinus];

        internal override void ButtonChanged(ButtonControl button)
        {
            base.ButtonChanged(button);
            if (button != anyKey) anyKey.Set(allKeys.Any(k => k.down));
        }
    }

    public class Mouse : InputDevice
    {
        /// <summary>
        /// Never null in this stub, where the host always holds a mouse; Unity's Mouse.current is
        /// null on a system with no mouse.
        /// </summary>
        public static Mouse current => InputHost.mouse;

        Vector2 lastPosition;
        internal Vector2 pendingScroll;

        internal Mouse()
        {
            position = Add("position", new Vector2Control());
            delta = Add("delta", new Vector2Control());
            scroll = Add("scroll", new Vector2Control());
            leftButton = Add("leftButton", new ButtonControl());
            rightButton = Add("rightButton", new ButtonControl());
            middleButton = Add("middleButton", new ButtonControl());
        }

        public Vector2Control position { get; }
        /// <summary>How far the pointer moved since the last frame.</summary>
        public Vector2Control delta { get; }
        /// <summary>The wheel turned since the last frame.</summary>
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }

        /// <summary>Moves the system pointer; the stand-in has no other pointer than this mouse.</summary>
        public void WarpCursorPosition(Vector2 position)
        {
            this.position.value = position;
            HostChanged();
        }

        internal override void BeginFrame()
        {
            base.BeginFrame();
            delta.value = position.value - lastPosition;
            lastPosition = position.value;
            scroll.value = pendingScroll;
            pendingScroll = Vector2.zero;
        }
    }

    public class Gamepad : InputDevice
    {
        public static Gamepad current => InputHost.currentPad;
        public static IReadOnlyList<Gamepad> all => InputHost.pads;

        internal Gamepad()
        {
            buttonSouth = Add("buttonSouth", new ButtonControl());
            buttonEast = Add("buttonEast", new ButtonControl());
            buttonWest = Add("buttonWest", new ButtonControl());
            buttonNorth = Add("buttonNorth", new ButtonControl());
            dpad = AddDpad("dpad");
            leftShoulder = Add("leftShoulder", new ButtonControl());
            rightShoulder = Add("rightShoulder", new ButtonControl());
            // The triggers here are on or off only, while Unity's trigger ButtonControl also reads
            // an analog value from 0 to 1.
            leftTrigger = Add("leftTrigger", new ButtonControl());
            rightTrigger = Add("rightTrigger", new ButtonControl());
            startButton = Add("start", new ButtonControl());
            selectButton = Add("select", new ButtonControl());
            leftStick = AddStick("leftStick");
            rightStick = AddStick("rightStick");
        }

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public DpadControl dpad { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }

        /// <summary>Using a pad makes it the current one.</summary>
        internal override void HostChanged()
        {
            base.HostChanged();
            if (added) InputHost.currentPad = this;
        }
    }
}

namespace UnityEngine.InputSystem.DualShock
{
    /// <summary>A PlayStation 4 pad over HID; its raw reports carry the touchpad.</summary>
    public class DualShock4GamepadHID : Gamepad
    {
    }
}

namespace UnityEngine.InputSystem.Layouts
{
    /// <summary>What the device reports about itself.</summary>
    public struct InputDeviceDescription
    {
        /// <summary>
        /// Only the product and the manufacturer are modelled in this stub; Unity's description
        /// also carries the interface name, device class, serial, version and capabilities.
        /// </summary>
        public string product { get; set; }
        public string manufacturer { get; set; }
    }
}
