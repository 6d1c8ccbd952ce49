/*
 * Builds a keyboard prefab for a Resources path: a preview text, caret hints, a Keys container and
 * a cursor controller. It then adds one button for each character, followed by a row of control
 * keys, and registers the finished object under the full path. Keys are laid out on a ten-wide
 * grid by their index.
 */
using MelvaRex.Screen;
using MelvaRex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Player.UiParts;

namespace Player
{
    public static partial class GameScene
    {
        /// <summary>
        /// The on-screen keyboard (OnScreenKeyboard loads "UI/VirtualKeyboard", or
        /// "UI/VirtualKeyboardNumeric" for a digits-only field): the preview line over rows of keys,
        /// ten a row, each key named Key_ and what it types or does.
        /// </summary>
        static void RegisterKeyboard(string path, string characters)
        {
            // The prefab takes the path's last segment as its name ("UI/VirtualKeyboard" gives
            // "VirtualKeyboard"); with no slash LastIndexOf gives -1 and the whole path is used.
            GameObject root = EngineHost.CreatePrefab(path.Substring(path.LastIndexOf('/') + 1), typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            var rect = (RectTransform)root.transform;
            rect.sizeDelta = new Vector2(1000f, 560f);
            OnScreenKeyboard keyboard = root.AddComponent<OnScreenKeyboard>();
            Wire(keyboard, "_preview", Text("Preview", root.transform, 0f, 220f, null, 900f));
            Wire(keyboard, "_caretHints", Place<RectTransform>("CaretHints", root.transform, 0f, 160f, 900f, 40f));
            Transform keys = Place<RectTransform>("Keys", root.transform, 0f, -60f, 1000f, 400f);
            Wire(keyboard, "keysRoot", keys);
            Wire(keyboard, "_cursor", root.AddComponent<MenuCursorController>());

            int at = 0;
            foreach (char c in characters) Key(keys, at++, "Key_" + c, c.ToString(), OnScreenKeyboardKey.Kind.Character, c.ToString());
            // Rounds up to the next multiple of ten so the control keys start a fresh row: 26
            // characters give (26 + 9) / 10 * 10 = 30, while 20 stays 20 and 0 stays 0.
            at = (at + 9) / 10 * 10;
            Key(keys, at++, "Key_Shift", "Shift", OnScreenKeyboardKey.Kind.Shift);
            Key(keys, at++, "Key_Space", "Space", OnScreenKeyboardKey.Kind.Space);
            Key(keys, at++, "Key_Left", "<", OnScreenKeyboardKey.Kind.CaretLeft);
            Key(keys, at++, "Key_Right", ">", OnScreenKeyboardKey.Kind.CaretRight);
            Key(keys, at++, "Key_Delete", "Del", OnScreenKeyboardKey.Kind.Delete);
            // The last key uses at without incrementing; the six control keys take indexes at to
            // at + 5, all on one row.
            Key(keys, at, "Key_Done", "Done", OnScreenKeyboardKey.Kind.Done);
            // Registered only after every key exists, and under the full path rather than the
            // object's name.
            EngineHost.RegisterPrefab(path, root);
        }

        static void Key(Transform keys, int index, string name, string label, OnScreenKeyboardKey.Kind kind, string value = null)
        {
            // The index picks column index % 10 and row index / 10: index 0 sits at (-450, 150),
            // index 9 at (450, 150), index 30 at (-450, -90); keys are 90x70 on a 100x80 pitch.
            Button button = Place<Button>(name, keys, -450f + 100f * (index % 10), 150f - 80f * (index / 10), 90f, 70f);
            LabelOf(button).text = label;
            OnScreenKeyboardKey key = button.gameObject.AddComponent<OnScreenKeyboardKey>();
            Wire(key, "action", kind);
            // Character keys store their character as value; control keys leave it null.
            Wire(key, "value", value);
        }
    }
}
