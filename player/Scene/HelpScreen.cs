/*
 * Builds the help screen around a ScrollRect whose content column is held at the top edge. A
 * ScrollingTextController gets the "help" text resource, the line, spacer and bonus-card prefabs,
 * a sprite for each bonus type and the two scroll indicators. Unlike the credits, the controller
 * also gets the ScrollRect itself and manual scroll mode. The screen is filled only after every
 * reference is set.
 */
using MelvaRex.Screen;
using MelvaRex.Screen.Screens;
using MelvaRex.UI;
using UnityEngine;
using UnityEngine.UI;
using static Player.UiParts;

namespace Player
{
    public static partial class GameScene
    {
        /// <summary>
        /// The help: the game's help text in a scroll view the player pages through (its lines and a
        /// card a bonus made from the prefabs), the arrows saying there is more, and Back.
        /// </summary>
        static HelpScreen BuildHelpScreen(Transform parent)
        {
            GameObject go = SceneBuilder.Panel("HelpScreen", parent);
            HelpScreen help = go.AddComponent<HelpScreen>();
            ScrollRect scroll = Place<ScrollRect>("scrollingText", go.transform, 0f, -30f, 1500f, 900f);
            // RectMask2D clips the content to the viewport, so lines scrolled past its edges are
            // not drawn.
            scroll.viewport.gameObject.AddComponent<RectMask2D>();
            // Edge 1 anchors and pivots the column at the content's top, so lines stack downward
            // from there; the credits pass 0 to hold their column at the bottom instead.
            TextColumn(scroll.content.gameObject, 1f);
            ScrollingTextController scrolling = scroll.gameObject.AddComponent<ScrollingTextController>();
            scrolling.textResourcePath = "help";
            // Set together with scrollRect below; the credits screen sets neither.
            scrolling.manualScrollMode = true;
            scrolling.scrollRect = scroll;
            scrolling.contentContainer = scroll.content;
            scrolling.textLinePrefab = LinePrefab("TextLine", 36f);
            scrolling.headerLinePrefab = LinePrefab("HeaderLine", 52f);
            scrolling.spacerPrefab = SpacerPrefab();
            scrolling.bonusCardPrefab = BonusCardPrefab();
            // An icon a bonus, in LevelData.BonusTypeNames order.
            scrolling.bonusIcons = new Sprite[LevelData.BonusTypeNames.Length];
            // The array length follows LevelData.BonusTypeNames, so index i here is the same bonus
            // as name i there; Resources.Load gives null for a name with no sprite under
            // Textures/Bonus.
            for (int i = 0; i < scrolling.bonusIcons.Length; i++)
                scrolling.bonusIcons[i] = Resources.Load<Sprite>("Textures/Bonus/" + LevelData.BonusTypeNames[i]);
            scrolling.unknownBonusIcon = Resources.Load<Sprite>("Textures/Bonus/Unknown");
            // Parented to the screen, not the scroll view, so the indicators neither scroll nor
            // get clipped; the view spans y -480 to 420 (centre -30, height 900), and the arrows
            // sit just inside its top and bottom at 380 and -440.
            scrolling.scrollUpIndicator = Place<Image>("scrollUpIndicator", go.transform, 800f, 380f, 60f, 60f).gameObject;
            scrolling.scrollDownIndicator = Place<Image>("scrollDownIndicator", go.transform, 800f, -440f, 60f, 60f).gameObject;
            Wire(help, "backButton", MenuButton("backButton", go.transform, -760f, 480f, "menu.back", 300f));
            SceneBuilder.Fill(help);
            return help;
        }

        /// <summary>A bonus card: its frame, the icon on the left, the name over the description.</summary>
        static GameObject BonusCardPrefab()
        {
            GameObject card = EngineHost.CreatePrefab("BonusHelpCard", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            ((RectTransform)card.transform).sizeDelta = new Vector2(1300f, 140f);
            BonusHelpCard widgets = card.AddComponent<BonusHelpCard>();
            Wire(widgets, "frameImage", card.GetComponent<Image>());
            // At x -570 the 110-wide icon spans -625 to -515, inside the card's left edge at -650;
            // the name and description sit to its right, at y 35 and -25.
            Wire(widgets, "iconImage", Place<Image>("iconImage", card.transform, -570f, 0f, 110f, 110f));
            Wire(widgets, "nameText", Text("nameText", card.transform, 60f, 35f, null, 1100f, 50f));
            Wire(widgets, "descriptionText", Text("descriptionText", card.transform, 60f, -25f, null, 1100f, 70f));
            return card;
        }
    }
}
