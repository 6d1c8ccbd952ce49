using MelvaRex;
using MelvaRex.Screen;
using UnityEngine;
using UnityEngine.UI;

namespace Player
{
    public static partial class GameScene
    {
        /// <summary>The canvas with the ScreenManager and every screen under it, and the Init object.</summary>
        private static void BuildScreens()
        {
            // The root canvas over the whole 1920x1080 screen.
            GameObject canvas = SceneBuilder.Panel("Canvas", null, typeof(Canvas));

            // The one flying background of the whole game, behind the screens (ScreenManager and
            // the options overlay look it up by name under the root).
            GameObject stars = SceneBuilder.Panel("StarFieldBackground2", canvas.transform);
            StarField field = SceneBuilder.Make<StarField>(stars);
            UiParts.Wire(stars.AddComponent<BackgroundMorph>(), "currentField", field);

            GameObject screens = SceneBuilder.Panel("ScreenManager", canvas.transform);
            ScreenManager manager = screens.AddComponent<ScreenManager>();
            BuildSplashScreen(screens.transform);
            BuildMainMenuScreen(screens.transform);
            // The Game, Hi-score, Replay, Level editor, Credits and Help screens join here, each
            // built in its own file (Scene/<Name>Screen.cs) as a child of `screens`.
            BuildGameScreen(screens.transform);
            BuildHiScoreScreen(screens.transform);
            BuildReplayScreen(screens.transform);
            BuildLevelEditorScreen(screens.transform);
            BuildCreditsScreen(screens.transform);
            BuildHelpScreen(screens.transform);

            // The curtain over everything during transitions; its image also stops clicks.
            GameObject overlay = SceneBuilder.Panel("TransitionOverlay", canvas.transform, typeof(CanvasRenderer), typeof(Image));
            manager.transitionOverlay = overlay.AddComponent<TransitionOverlay>();
            manager.transitionOverlay.image = overlay.GetComponent<Image>();

            new GameObject("Init").AddComponent<Init>();
        }
    }
}
