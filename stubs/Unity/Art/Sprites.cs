// Stand-in for the Unity engine: UnityEngine.Sprites. Nothing here is Unity's own code.
namespace UnityEngine.Sprites
{
    public static class DataUtility
    {
        /// <summary>The sprite's rectangle in its texture as (xMin, yMin, xMax, yMax), from 0 to 1.</summary>
        public static Vector4 GetOuterUV(Sprite sprite)
        {
            Texture2D t = sprite != null ? sprite.texture : null;
            if (t == null || t.width <= 0 || t.height <= 0) return new Vector4(0f, 0f, 1f, 1f);
            Rect r = sprite.rect;
            return new Vector4(r.xMin / t.width, r.yMin / t.height, r.xMax / t.width, r.yMax / t.height);
        }
    }
}
