// Stand-in for the Unity engine: the display, quality, frame-rate and audio-output values as a
// fresh start of the player finds them, before the game applies its saved options. Nothing here
// is Unity's own code.
namespace UnityEngine
{
    public static partial class EngineHost
    {
        static void ResetSettings()
        {
            Screen.SetResolution(Screen.currentResolution.width, Screen.currentResolution.height, FullScreenMode.FullScreenWindow);
            var displays = new System.Collections.Generic.List<DisplayInfo>();
            Screen.GetDisplayLayout(displays);
            DisplayInfo first = displays[0];
            Screen.MoveMainWindowTo(ref first, Vector2Int.zero);
            Screen.sleepTimeout = SleepTimeout.SystemSetting;
            QualitySettings.vSyncCount = 1;
            Application.targetFrameRate = -1;
            Application.runInBackground = false;
            Application.isFocused = true;
            AudioListener.volume = 1f;
            AudioListener.pause = false;
            AudioSettings.Reset(new AudioConfiguration { speakerMode = AudioSpeakerMode.Stereo });
        }
    }
}
