using System.Reflection;
using MelvaRex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Player
{
    public static partial class GameScene
    {
        /// <summary>The match as a scene holds it: a NumberMatrixGame with its board and cell prefab, under the parent.</summary>
        public static NumberMatrixGame BuildMatch(Transform parent)
        {
            GameObject root = SceneBuilder.Panel("NumberMatrixGame", parent);
            // Built inactive, so that its components wake with their references set, as a loaded scene's do.
            root.SetActive(false);
            var game = root.AddComponent<NumberMatrixGame>();

            game.board = SceneBuilder.Panel("Board", root.transform).GetComponent<RectTransform>();
            game.board.anchorMin = game.board.anchorMax = new Vector2(0.5f, 0.5f);
            game.cellPrefab = CellPrefab();
            game.sharedHoverTooltipPrefab = TooltipPrefab();

            // The cursor's own image is the frame that follows the cell.
            var cursor = SceneBuilder.Add<Image>("cursor", root.transform).gameObject.AddComponent<NumberMatrixCursor>();
            game.cursor = cursor;
            game.cursorFlash = cursor.gameObject.AddComponent<FlashColor>();
            game.playerFlash = Flash("playerFlash", root.transform);
            game.cpuFlash = Flash("cpuFlash", root.transform);
            game.playerScoreFlash = Flash("playerScoreFlash", root.transform);
            game.cpuScoreFlash = Flash("cpuScoreFlash", root.transform);

            // The ultimate stars: an image that blinks, the player's one a button too.
            game.playerUltimateStar = SceneBuilder.Add<Button>("playerUltimateStar", root.transform).gameObject;
            game.playerUltimateStar.AddComponent<HoverTooltip>();
            game.cpuUltimateStar = SceneBuilder.Add<Image>("cpuUltimateStar", root.transform).gameObject;
            game.cpuUltimateStar.AddComponent<HoverTooltip>();

            // Board icons and effect art.
            game.swapBonusIcon = Art("Sprites/Bonus/swap");
            game.lightningBonusIcon = Art("Sprites/Bonus/lightning");
            game.finishBonusIcon = Art("Sprites/Bonus/finish");
            game.convertBonusIcon = Art("Sprites/Bonus/convert");
            game.pawBonusIcon = Art("Sprites/Bonus/paw");
            game.bombBonusIcon = Art("Sprites/Bonus/bomb");
            game.diamondBonusIcon = Art("Sprites/Bonus/diamond");
            game.tntBonusIcon = Art("Sprites/Bonus/tnt");
            game.teleportBonusIcon = Art("Sprites/Bonus/teleport");
            game.bombParticleCircleSprite = Art("Sprites/Effects/circle");

            SceneBuilder.Fill(game);
            // Each result line holds its texts, so hiding the line hides them.
            Nest(game.gameOverVsLine, game.gameOverVsPlayerText, game.gameOverVsCpuText);
            Nest(game.gameOverScoreLine, game.gameOverScoreLabelText, game.gameOverScoreValueText);
            Nest(game.gameOverBonusLine, game.gameOverBonusLabelText, game.gameOverBonusValueText);
            Nest(game.gameOverTotalLine, game.gameOverTotalLabelText, game.gameOverTotalValueText);
            UiParts.Localize(game.pressAnyKeyText, "game.press_any_key");
            root.SetActive(true);
            return game;
        }

        static void Nest(GameObject line, params Component[] parts)
        {
            foreach (Component part in parts) part.transform.SetParent(line.transform, false);
        }

        /// <summary>The board cell: background, digits, the number text, both turn highlights and the bonus icon.</summary>
        static NumberMatrixCell CellPrefab()
        {
            GameObject go = EngineHost.CreatePrefab("NumberMatrixCell", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            var cell = go.AddComponent<NumberMatrixCell>();
            Image background = go.GetComponent<Image>();
            background.sprite = Art("Sprites/Board/cell");
            SetField(cell, "background", background);
            foreach (string highlight in new[] { "playerHighlight", "cpuHighlight" })
            {
                Image image = SceneBuilder.Add<Image>(highlight, go.transform);
                image.sprite = Art("Sprites/Board/highlight");
                image.gameObject.AddComponent<FlashColor>();
                image.gameObject.SetActive(false);
                SetField(cell, highlight, image);
            }
            // No digit art here: the number shows as text.
            SetField(cell, "useNumberImageMode", false);
            SceneBuilder.Fill(cell);
            return cell;
        }

        /// <summary>The bubble that every HoverTooltip shares.</summary>
        static GameObject TooltipPrefab()
        {
            GameObject go = EngineHost.CreatePrefab("SharedHoverTooltip", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            SceneBuilder.Add<TextMeshProUGUI>("Text", go.transform);
            return go;
        }

        static FlashColor Flash(string name, Transform parent) =>
            SceneBuilder.Add<Image>(name, parent).gameObject.AddComponent<FlashColor>();

        static Sprite Art(string path) => Resources.Load<Sprite>(path);

        /// <summary>A serialized field as the inspector sets it.</summary>
        static void SetField(object target, string name, object value) =>
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);
    }
}
