using UnityEngine;

namespace MelvaRex.ScreenEffects
{
    /// <summary>
    /// The camera that draws the UI at the game's pixel resolution. A canvas drawn through a camera
    /// (not an overlay canvas) opts in and is pointed at it.
    /// </summary>
    public static class UiPixelCamera
    {
        public static void Adopt(Canvas canvas)
        {
            if (canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay)
                return;
            Camera camera = Camera.main;
            if (camera != null)
                canvas.worldCamera = camera;
        }
    }
}
