using MelvaRex.Screen.Screens;
using UnityEngine;
using UnityEngine.UI;
using static Player.UiParts;

namespace Player
{
    public static partial class GameScene
    {
        /// <summary>The splash: logo, line and "presents" that slide in, the blinking loading label and the version.</summary>
        static SplashScreen BuildSplashScreen(Transform parent)
        {
            GameObject go = SceneBuilder.Panel("SplashScreen", parent);
            SplashScreen splash = go.AddComponent<SplashScreen>();
            Image logo = Place<Image>("logoEntrance", go.transform, 0f, 180f, 900f, 300f);
            Image line = Place<Image>("lineEntrance", go.transform, 0f, 0f, 900f, 12f);
            Image presents = Place<Image>("presentsEntrance", go.transform, 0f, -80f, 500f, 60f);
            // Each part slides in from its own side: the logo from the top, the line from the left
            // and "presents" from the bottom.
            Wire(splash, "logoEntrance", Entrance(logo, EntranceEffect.SlideFrom.Top));
            Wire(splash, "lineEntrance", Entrance(line, EntranceEffect.SlideFrom.Left));
            // Same size and place as the line (900 by 12 at the centre), so change both together.
            Wire(splash, "lineFullSizeReference", Place<RectTransform>("lineFullSizeReference", go.transform, 0f, 0f, 900f, 12f));
            Wire(splash, "presentsEntrance", Entrance(presents, EntranceEffect.SlideFrom.Bottom));
            Wire(splash, "loadingText", Text("loadingText", go.transform, 0f, -380f));
            // The 200-wide label spans 600..800 and the 120-wide value spans 800..920, so the two
            // meet at x = 800.
            Wire(splash, "versionText", Text("versionText", go.transform, 700f, -500f, null, 200f, 40f));
            Wire(splash, "versionValueText", Text("versionValueText", go.transform, 860f, -500f, null, 120f, 40f));
            SceneBuilder.Fill(splash);
            return splash;
        }
    }
}
