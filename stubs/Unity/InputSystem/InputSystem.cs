// Stand-in for the Unity engine's Input System: device changes and raw device events, reported to
// the listeners the game adds. Nothing here is Unity's own code.
using System;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public enum InputDeviceChange
    {
        Added,
        Removed,
        Disconnected,
        Reconnected,
    }

    public static class InputSystem
    {
        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;

        /// <summary>Every raw event a device sends (the host sends them, see EngineHost.SendPadReport).</summary>
        public static event Action<InputEventPtr, InputDevice> onEvent;

        internal static void DeviceChanged(InputDevice device, InputDeviceChange change) => onDeviceChange?.Invoke(device, change);

        internal static void Send(InputEventPtr eventPtr, InputDevice device) => onEvent?.Invoke(eventPtr, device);
    }
}
