/*
 * Win32 P/Invoke of user32 SetCursorPos for moving the cursor; Windows only.
 */
namespace MelvaRex.Utils
{
    using UnityEngine;
    using System.Runtime.InteropServices;

    public static class MouseUtils
    {
        [DllImport("user32.dll", EntryPoint = "SetCursorPos")]
        public static extern bool SetCursorPos(int X, int Y);
    }
}
