// Stand-in for the Unity engine: the mouse cursor's look, kept for the host (no window here).
// Nothing here is Unity's own code.
namespace UnityEngine
{
    public enum CursorMode { Auto = 0, ForceSoftware = 1 }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;

        /// <summary>The texture set last (null: the system cursor) and its hotspot.</summary>
        internal static Texture2D texture;
        internal static Vector2 hotspot;

        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
            Cursor.texture = texture;
            Cursor.hotspot = hotspot;
        }
    }
}
