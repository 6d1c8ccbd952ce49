// Stand-in for the Unity engine: the legacy Input class, as far as the game calls it (touches). The
// host sets the touches (EngineHost.SetTouches); a desktop has none. Nothing here is Unity's own code.
using System;

namespace UnityEngine
{
    public enum TouchPhase
    {
        Began,
        Moved,
        Stationary,
        Ended,
        Canceled,
    }

    public struct Touch
    {
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static class Input
    {
        internal static Touch[] touchList = new Touch[0];

        public static int touchCount => touchList.Length;

        public static Touch[] touches => (Touch[])touchList.Clone();

        public static Touch GetTouch(int index)
        {
            if (index < 0 || index >= touchList.Length) throw new ArgumentException("Index out of bounds.");
            return touchList[index];
        }

        /// <summary>The stand-in models no legacy axes or buttons, so there is nothing to reset.</summary>
        public static void ResetInputAxes()
        {
        }
    }
}
