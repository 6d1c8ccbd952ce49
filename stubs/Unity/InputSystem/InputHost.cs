// Stand-in for the Unity engine's Input System: the per-frame step of the device state the host
// sets between frames. Nothing here is Unity's own code.
namespace UnityEngine.InputSystem
{
    internal static class InputHost
    {
        /// <summary>Called by the player loop at the start of every frame.</summary>
        internal static void BeginFrame()
        {
        }
    }
}
