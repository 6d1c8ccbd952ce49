// Stand-in for the Unity engine's Input System: the devices and the per-frame step of the device
// state the host sets between frames. Nothing here is Unity's own code.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    internal static class InputHost
    {
        internal static Keyboard keyboard = new Keyboard { added = true };
        internal static Mouse mouse = new Mouse { added = true };
        internal static readonly List<Gamepad> pads = new List<Gamepad>();
        internal static Gamepad currentPad;
        internal static uint updateCount;

        /// <summary>Called by the player loop at the start of every frame.</summary>
        internal static void BeginFrame()
        {
            updateCount++;
            keyboard.BeginFrame();
            mouse.BeginFrame();
            foreach (Gamepad pad in pads) pad.BeginFrame();
        }

        /// <summary>
        /// A fresh keyboard and mouse, no pads, no touches. The listeners stay: they belong to the
        /// game's static state, which a reset does not clear either.
        /// </summary>
        internal static void Reset()
        {
            keyboard = new Keyboard { added = true };
            mouse = new Mouse { added = true };
            pads.Clear();
            currentPad = null;
            Input.touchList = new Touch[0];
        }
    }
}
