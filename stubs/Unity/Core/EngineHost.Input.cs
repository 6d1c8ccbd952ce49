// Stand-in for the Unity engine: the host's hands on the keyboard, mouse, gamepads and touch screen.
// What is set here between frames is what the game reads in the next frame (a press is
// wasPressedThisFrame in that one frame). Nothing here is Unity's own code.
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.DualShock;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine
{
    public static partial class EngineHost
    {
        /// <summary>Puts a key down; it stays held until <see cref="ReleaseKey"/>.</summary>
        public static void PressKey(Key key) => Keyboard.current[key].Set(true);

        public static void ReleaseKey(Key key) => Keyboard.current[key].Set(false);

        /// <summary>Puts any button down (a key, a mouse button, a pad button); it stays held until released.</summary>
        public static void PressButton(ButtonControl button) => button.Set(true);

        public static void ReleaseButton(ButtonControl button) => button.Set(false);

        /// <summary>Mouse buttons by index: 0 left, 1 right, 2 middle.</summary>
        public static void PressMouseButton(int button) => PressButton(MouseButton(button));

        public static void ReleaseMouseButton(int button) => ReleaseButton(MouseButton(button));

        static ButtonControl MouseButton(int button) =>
            button == 0 ? Mouse.current.leftButton : button == 1 ? Mouse.current.rightButton : Mouse.current.middleButton;

        public static void SetMousePosition(Vector2 position)
        {
            Mouse.current.position.value = position;
            Mouse.current.HostChanged();
        }

        /// <summary>Turns the wheel; the game sees it in the next frame only.</summary>
        public static void ScrollMouse(Vector2 scroll)
        {
            Mouse.current.pendingScroll += scroll;
            Mouse.current.HostChanged();
        }

        /// <summary>Plugs in a pad, which becomes the current one.</summary>
        public static Gamepad ConnectGamepad(string product = "Gamepad", string manufacturer = "", bool dualShock4 = false)
        {
            Gamepad pad = dualShock4 ? new DualShock4GamepadHID() : new Gamepad();
            pad.description = new InputDeviceDescription { product = product, manufacturer = manufacturer };
            pad.added = true;
            InputHost.pads.Add(pad);
            InputHost.currentPad = pad;
            InputSystem.InputSystem.DeviceChanged(pad, InputDeviceChange.Added);
            return pad;
        }

        public static void DisconnectGamepad(Gamepad pad)
        {
            InputHost.pads.Remove(pad);
            pad.added = false;
            if (InputHost.currentPad == pad)
                InputHost.currentPad = InputHost.pads.Count > 0 ? InputHost.pads[InputHost.pads.Count - 1] : null;
            InputSystem.InputSystem.DeviceChanged(pad, InputDeviceChange.Removed);
        }

        /// <summary>Tilts a stick; its directions count as pressed past half way.</summary>
        public static void SetStick(StickControl stick, Vector2 value)
        {
            stick.Write(value);
            stick.device.HostChanged();
        }

        /// <summary>A raw report from a pad (a DualShock 4 sends its touchpad this way), to the onEvent listeners.</summary>
        public static void SendPadReport(Gamepad pad, byte[] report)
        {
            var format = pad is DualShock4GamepadHID ? new FourCC('D', '4', 'V', 'S') : new FourCC('P', 'A', 'D');
            InputSystem.InputSystem.Send(new InputEventPtr(StateEvent.Type, format, report), pad);
        }

        /// <summary>The touches the legacy Input reports until the next call.</summary>
        public static void SetTouches(params Touch[] touches) => Input.touchList = touches ?? new Touch[0];
    }
}
