// Stand-in for the Unity engine: Screen, Display and QualitySettings keep the values the game sets
// (there is no window here: one 1920x1080 display). Nothing here is Unity's own code.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public struct DisplayInfo
    {
        public string name;
        public int width;
        public int height;
    }

    public static class Screen
    {
        static readonly DisplayInfo[] displays = { new DisplayInfo { name = "Display 1", width = 1920, height = 1080 } };

        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static Resolution currentResolution => new Resolution { width = displays[0].width, height = displays[0].height };

        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720 },
            new Resolution { width = 1600, height = 900 },
            new Resolution { width = 1920, height = 1080 },
        };

        /// <summary>The display the window was last moved to.</summary>
        public static DisplayInfo mainWindowDisplayInfo { get; private set; } = displays[0];

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            // The new size shows at once here; Unity applies a resolution change only after the
            // current frame has finished.
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }

        public static void GetDisplayLayout(List<DisplayInfo> displayLayout)
        {
            displayLayout.Clear();
            displayLayout.AddRange(displays);
        }

        public static AsyncOperation MoveMainWindowTo(ref DisplayInfo display, Vector2Int position)
        {
            // The position argument is ignored here: only the display is recorded and no window
            // moves.
            mainWindowDisplayInfo = display;
            return new AsyncOperation();
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }
}
