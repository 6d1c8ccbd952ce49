using MelvaRex.Screen.Screens;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Player.UiParts;

namespace Player
{
    public static partial class GameScene
    {
        /// <summary>
        /// The Replay screen as its prefab holds it (ReplayScreen binds a ready "Content" and builds
        /// nothing then): the title, the empty-list line, the list panel with its header and eight
        /// rows (a row is the Play button, its texts and its Delete button), the pager and Back.
        /// </summary>
        static ReplayScreen BuildReplayScreen(Transform parent)
        {
            GameObject go = SceneBuilder.Panel("ReplayScreen", parent);
            ReplayScreen replays = go.AddComponent<ReplayScreen>();
            Transform content = SceneBuilder.Panel("Content", go.transform).transform;
            Text("Title", content, 0f, 460f, null, 1500f, 90f);
            Text("Empty", content, 0f, 0f, null, 1000f, 200f);

            Transform list = Place<Image>("ListPanel", content, 0f, 50f, 1400f, 560f).transform;
            Transform header = Place<RectTransform>("Header", list, 0f, 250f, 1340f, 34f);
            string[] columns = { "Date", "Mode", "Opponent", "Result", "Score" };
            float[] xs = { -480f, -180f, 120f, 360f, 560f };
            for (int c = 0; c < columns.Length; c++) Text("Col_" + columns[c], header, xs[c], 0f, null, 280f, 34f);
            for (int i = 0; i < 8; i++)
            {
                GameObject row = Place<Image>("Row" + i, list, 0f, 200f - 58f * i, 1360f, 54f).gameObject;
                row.AddComponent<CanvasGroup>();
                row.AddComponent<Button>().targetGraphic = row.GetComponent<Image>();
                for (int c = 0; c < columns.Length; c++) Text(columns[c], row.transform, xs[c], 0f, null, 280f, 54f);
                LabelOf(Place<Button>("Delete", row.transform, 650f, 0f, 50f, 50f)).text = "X";
            }

            Transform pager = Place<RectTransform>("Pager", content, 0f, -300f, 900f, 60f);
            string[] pages = { "|<", "<", ">", ">|" };
            float[] pageXs = { -330f, -240f, 240f, 330f };
            for (int p = 0; p < pages.Length; p++) LabelOf(Place<Button>("Pager_" + pages[p], pager, pageXs[p], 0f, 76f, 52f)).text = pages[p];
            TMP_InputField page = Place<TMP_InputField>("PageInput", pager, -80f, 0f, 140f, 52f);
            page.characterValidation = TMP_InputField.CharacterValidation.Integer;
            page.characterLimit = 5;
            Text("PageTotal", pager, 90f, 0f, null, 180f, 44f);

            Wire(replays, "backButton", MenuButton("backButton", go.transform, 0f, -470f, "menu.back", 300f));
            SceneBuilder.Fill(replays);
            return replays;
        }
    }
}
