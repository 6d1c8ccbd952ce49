using MelvaRex.Replay;
using UnityEngine;
using UnityEngine.UI;
using static Player.UiParts;

namespace Player
{
    public static partial class GameScene
    {
        /// <summary>
        /// The Game screen's replay player with its HUD beside it (ReplayHud finds the player on its
        /// own object) and the HUD's bar as its prefab holds it under "ReplayHud" (ReplayHud binds it
        /// and builds nothing then): the R marker, the level line, the level jumps, the speeds, pause,
        /// the speed steps with their line, and the TAB hint. The object clips to the screen, as the
        /// screen's edge does, so the bar that TAB slides down leaves the picture.
        /// </summary>
        static ReplayPlayer BuildReplayPlayer(Transform parent)
        {
            GameObject go = SceneBuilder.Panel("replayPlayer", parent, typeof(RectMask2D));
            ReplayPlayer player = go.AddComponent<ReplayPlayer>();
            Transform bar = Place<RectTransform>("ReplayHud", go.transform, -640f, -440f, 640f, 200f);
            Text("Marker", bar, -270f, 50f, null, 80f, 80f).text = "R";
            Text("LevelText", bar, 0f, 50f, null, 300f, 50f);
            string[,] buttons =
            {
                { "First", "|<" }, { "Prev", "<" }, { "Next", ">" }, { "Last", ">|" },
                { "Speed0", "1x" }, { "Speed1", "2x" }, { "Speed2", "4x" }, { "Speed3", "8x" },
                { "SpeedDown", "<<" }, { "Pause", "II" }, { "SpeedUp", ">>" },
            };
            for (int i = 0; i < buttons.GetLength(0); i++)
            {
                Button button = Place<Button>(buttons[i, 0], bar, -290f + 58f * i, -10f, 54f, 50f);
                LabelOf(button).text = buttons[i, 1];
                // The green layer behind the label: the chosen speed, the paused dot.
                Place<Image>("Active", button.transform, 0f, 0f, 46f, 42f).transform.SetAsFirstSibling();
                button.transform.Find("Active").gameObject.SetActive(false);
            }
            Text("SpeedText", bar, 200f, 50f, null, 200f, 50f);
            Transform tab = Place<Image>("TABImage", bar, 400f, 50f, 80f, 40f).transform;
            Text("Label", tab, 0f, 0f, "controls.binding.key.tab", 80f, 40f);
            Text("DescHideText", tab, 160f, 0f, "controls.game_toggle_hud", 240f, 40f);
            Text("DescShowText", tab, 160f, 0f, "controls.game_toggle_hud", 240f, 40f).gameObject.SetActive(false);
            go.AddComponent<ReplayHud>();
            return player;
        }
    }
}
