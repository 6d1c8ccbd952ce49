using MelvaRex.Screen;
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
        /// The credits: the text rising over the whole screen (lines made from the line prefabs, in a
        /// column that stacks them), the curtains and Back.
        /// </summary>
        static CreditsScreen BuildCreditsScreen(Transform parent)
        {
            GameObject go = SceneBuilder.Panel("CreditsScreen", parent);
            CreditsScreen credits = go.AddComponent<CreditsScreen>();
            // The panel clips the lines; the content starts below it, its bottom edge on the panel's.
            ScrollingTextController scrolling = SceneBuilder.Panel("scrollingText", go.transform, typeof(RectMask2D))
                .AddComponent<ScrollingTextController>();
            scrolling.contentContainer = TextColumn(SceneBuilder.Panel("Content", scrolling.transform), 0f);
            scrolling.textLinePrefab = LinePrefab("TextLine", 36f);
            scrolling.headerLinePrefab = LinePrefab("HeaderLine", 52f);
            scrolling.spacerPrefab = SpacerPrefab();
            Wire(credits, "scrollingText", scrolling);
            Wire(credits, "backButton", MenuButton("backButton", go.transform, -760f, 480f, "menu.back", 300f));
            SceneBuilder.Fill(credits);
            return credits;
        }

        /// <summary>The column the lines go into, held at its parent's bottom (0) or top (1) edge: stacked top down and as tall as they need.</summary>
        static RectTransform TextColumn(GameObject column, float edge)
        {
            column.AddComponent<VerticalLayoutGroup>().spacing = 8f;
            column.AddComponent<ContentSizeFitter>();
            var content = (RectTransform)column.transform;
            content.anchorMin = new Vector2(0f, edge);
            content.anchorMax = new Vector2(1f, edge);
            content.pivot = new Vector2(0.5f, edge);
            return content;
        }

        /// <summary>A line of text at that font size, centred, as wide as the column.</summary>
        static GameObject LinePrefab(string name, float fontSize)
        {
            GameObject line = EngineHost.CreatePrefab(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            var text = line.GetComponent<TextMeshProUGUI>();
            text.fontSize = fontSize;
            text.alignment = TextAlignmentOptions.Center;
            var rect = (RectTransform)line.transform;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = new Vector2(0f, fontSize);
            return line;
        }

        /// <summary>The gap a blank line leaves.</summary>
        static GameObject SpacerPrefab()
        {
            GameObject spacer = EngineHost.CreatePrefab("Spacer", typeof(RectTransform));
            ((RectTransform)spacer.transform).sizeDelta = new Vector2(100f, 30f);
            return spacer;
        }
    }
}
