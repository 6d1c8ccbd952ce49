using System;
using System.Collections.Generic;
using MelvaRex.Controls;
using MelvaRex.Screen;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MelvaRex.UI
{
    /// <summary>
    /// A virtual keyboard for pad players. A popup instanced on top of the root canvas of the
    /// focused TMP field. It feeds the field the way typed text would: it writes the field's text
    /// and keeps its caret in the same place.
    ///
    /// Navigation is the pad navigation the rest of the menu uses: a <see cref="MenuCursorController"/> of
    /// its own over the key grid, while the other menus are silenced.
    ///
    /// The popup can be closed at any time, which also hands the text back to the field.
    /// </summary>
    public class OnScreenKeyboard : MonoBehaviour
    {

        #region Public API

        /// <summary>
        /// Only one keyboard can be open at a time; s_open holds it.
        /// </summary>
        public static bool IsOpen => s_open != null;
        public static bool IsEditing(TMP_InputField field) => s_open != null && s_open._field == field;

        #endregion

        [Header("Prefab references (layout is edited directly in the prefab)")]
        [SerializeField] private TMP_Text _preview;
        [SerializeField] private RectTransform _caretHints;   // Left/Right legend, in gamepad scheme only
        [SerializeField] private RectTransform keysRoot;
        [SerializeField] private MenuCursorController _cursor;

        // The field the popup was opened for
        private TMP_InputField _field;
        private SignatureEditor _signatureEditor;
        private readonly List<MenuCursorController> _silenced = new List<MenuCursorController>();
        private readonly List<TMP_Text> _letterLabels = new List<TMP_Text>();
        private bool _lowerCase;

        // Input on the frame the popup opened belongs to whatever opened it
        private int _openedFrame;

        // The caret, as an index into the field's TEXT rather than its rendered (possibly rich-text) string
        private int _caret;
        private float _caretBlink;
        private bool _caretVisible = true;


        #region Caret

        public static event Action<TMP_InputField, int> CaretMoved;

        public static int CaretFor(TMP_InputField field)
        {
            // Outside the popup the field's own caret applies; while it is open, the popup's caret
            // is the current one.
            if (!IsEditing(field))
                return field.stringPosition;

            return s_open._caret;
        }

        #endregion

        private bool DigitsOnly => IsNumeric(_field);

        private static bool IsNumeric(TMP_InputField field)
        {
            return field != null && (field.characterValidation == TMP_InputField.CharacterValidation.Integer
                || field.characterValidation == TMP_InputField.CharacterValidation.Digit);
        }

        private static OnScreenKeyboard s_open;

        // Which key each layout had last focused, so a reopen lands where it was left.
        // Kept separately for the letter and the digit layout.
        private static string s_letterKey;
        private static string s_digitKey;

        /// <summary>
        /// Opens the keyboard over the given field, unless one is already open.
        /// The numeric layout is used for digit-only fields.
        /// </summary>
        public static void Open(TMP_InputField field)
        {
            // Returns without doing anything if a keyboard is already open, so a second field
            // cannot take the popup over.
            if (!Application.isPlaying || field == null || s_open != null)
                return;

            Canvas canvas = field.GetComponentInParent<Canvas>();
            if (canvas == null)
                return;

            OnScreenKeyboard prefab = Resources.Load<OnScreenKeyboard>(IsNumeric(field)
                ? "UI/VirtualKeyboardNumeric"
                : "UI/VirtualKeyboard");
            if (prefab == null)
            {
                Debug.LogError("Virtual keyboard prefab is missing.");
                return;
            }

            // Parented to the root canvas and moved last so it draws above every other menu.
            OnScreenKeyboard instance = Instantiate(prefab, canvas.rootCanvas.transform, false);
            instance.transform.SetAsLastSibling();
            instance._field = field;
            // Clamped because stringPosition can lie past the end of the text.
            instance._caret = Mathf.Clamp(field.stringPosition, 0, field.text.Length);

            s_open = instance;
            instance.Initialize();
        }

        private void Initialize()
        {
            _openedFrame = Time.frameCount;
            _signatureEditor = _field.GetComponentInParent<SignatureEditor>();

            _preview.font = _field.textComponent.font;

            foreach (OnScreenKeyboardKey key in keysRoot.GetComponentsInChildren<OnScreenKeyboardKey>(true))
            {
                Button button = key.GetComponent<Button>();
                // Clears the prefab's listeners so a key does not fire twice.
                button.onClick.RemoveAllListeners();

                switch (key.Action)
                {
                    case OnScreenKeyboardKey.Kind.Character:
                    {
                        string value = key.Value;
                        TMP_FontAsset font = _field.textComponent.font;

                        // Characters the field's font cannot draw (in either case) are hidden
                        bool supported = !string.IsNullOrEmpty(value)
                            && (font == null
                                || (font.HasCharacter(value[0], true, true)
                                    && font.HasCharacter(char.ToLowerInvariant(value[0]), true, true)));
                        key.gameObject.SetActive(supported);

                        if (!string.IsNullOrEmpty(value) && char.IsLetter(value[0]))
                            _letterLabels.Add(key.GetComponentInChildren<TMP_Text>());

                        // value is captured per key; a key whose label is lowercased still sends
                        // its own value, and Type applies the case.
                        button.onClick.AddListener(() => Type(value));
                        break;
                    }
                    case OnScreenKeyboardKey.Kind.Shift:
                        button.onClick.AddListener(ToggleCase);
                        break;
                    case OnScreenKeyboardKey.Kind.Space:
                        button.onClick.AddListener(() => Type(" "));
                        break;
                    case OnScreenKeyboardKey.Kind.Delete:
                        button.onClick.AddListener(Backspace);
                        break;
                    case OnScreenKeyboardKey.Kind.Done:
                        button.onClick.AddListener(Close);
                        break;
                    case OnScreenKeyboardKey.Kind.CaretLeft:
                        button.onClick.AddListener(() => MoveCaret(-1));
                        break;
                    case OnScreenKeyboardKey.Kind.CaretRight:
                        button.onClick.AddListener(() => MoveCaret(1));
                        break;
                }

                Graphic target = button.targetGraphic;
                if (target != null)
                    target.canvasRenderer.SetColor(button.colors.normalColor);
            }

            RefreshCaretHints(KeyBinds.ActiveScheme);
            KeyBinds.SchemeChanged += RefreshCaretHints;

            // Disables every other active cursor so the pad does not steer the menu underneath;
            // only the ones disabled here are turned back on later.
            foreach (MenuCursorController menu in FindObjectsByType<MenuCursorController>(FindObjectsSortMode.None))
            {
                if (menu != _cursor && menu.inputEnabled)
                {
                    menu.inputEnabled = false;
                    _silenced.Add(menu);
                }
            }

            // Input stays off until the frame after opening, so the press that opened the popup
            // does not also press a key.
            _cursor.inputEnabled = false;
            _cursor.BuildFromContainers(new Transform[] { keysRoot });

            // Restores the last focused key by GameObject name, so key names must be unique within
            // a layout.
            string savedKey = DigitsOnly ? s_digitKey : s_letterKey;
            if (!string.IsNullOrEmpty(savedKey))
            {
                foreach (MenuCursorController.MenuEntry entry in _cursor.entries)
                {
                    if (entry.button != null && entry.button.name == savedKey)
                    {
                        _cursor.SetIndexTo(entry.button, false);
                        break;
                    }
                }
            }

            // A key under the resting mouse pointer does not light up until the mouse moves
            _cursor.IgnoreMouseUntilMoved();
            RefreshPreview();
        }

        private void Update()
        {
            // Closes itself if the field is destroyed or hidden, which also turns the silenced
            // menus back on.
            if (_field == null || !_field.gameObject.activeInHierarchy)
            {
                Close();
                return;
            }

            if (_caretHints != null)
                _caretHints.gameObject.SetActive(KeyBinds.ActiveScheme == InputScheme.Gamepad);

            // Skips the opening frame, so the press that opened the popup is not handled here as
            // well.
            if (Time.frameCount == _openedFrame)
                return;

            // The preview is a plain text, so the caret blink is drawn here
            _caretBlink += Time.unscaledDeltaTime;
            // One-second blink cycle: caret shown for 0.6 s, hidden for 0.4 s.
            bool visible = _caretBlink % 1f < 0.6f;
            if (visible != _caretVisible)
            {
                _caretVisible = visible;
                RefreshPreview();
            }

            if (_cursor != null && !_cursor.inputEnabled)
                _cursor.inputEnabled = true;

            if (KeyBinds.WasPressed(InputActionId.MenuTabPrev, KeyBinds.InputContext.Modal))
                MoveCaret(-1);
            if (KeyBinds.WasPressed(InputActionId.MenuTabNext, KeyBinds.InputContext.Modal))
                MoveCaret(1);

            if (KeyBinds.WasPressedOrRepeated(InputActionId.MenuDelete, KeyBinds.InputContext.Modal))
                Backspace();

            if (KeyBinds.WasPressed(InputActionId.MenuCancel, KeyBinds.InputContext.Modal))
                Close();
        }

        private void Type(string text)
        {
            if (_field == null)
                return;

            string typed = text;
            // Digit layouts ignore the case toggle.
            if (!DigitsOnly && _lowerCase)
                typed = typed.ToLowerInvariant();

            int limit = _field.characterLimit;
            // Rejects the whole insert rather than trimming it when it would pass the limit, e.g.
            // 15/16 plus two characters types nothing.
            if (limit > 0 && _field.text.Length + typed.Length > limit)
                return;

            // Inserts at the caret
            _caret = Mathf.Clamp(_caret, 0, _field.text.Length);
            _field.text = _field.text.Insert(_caret, typed);
            _caret += typed.Length;

            ApplyCaret();
            RefreshPreview();
        }

        private void Backspace()
        {
            if (_field == null || string.IsNullOrEmpty(_field.text) || _caret <= 0)
                return;

            _caret = Mathf.Clamp(_caret, 0, _field.text.Length);
            // Deletes the character before the caret and moves the caret back one.
            _field.text = _field.text.Remove(--_caret, 1);

            ApplyCaret();
            RefreshPreview();
        }

        private void MoveCaret(int delta)
        {
            if (_field == null)
                return;

            _caret = Mathf.Clamp(_caret + delta, 0, _field.text.Length);

            ApplyCaret();
            RefreshPreview();
        }

        private void ApplyCaret()
        {
            // Restarting the blink keeps the caret visible while it moves.
            _caretBlink = 0f;
            _caretVisible = true;

            // Collapses the selection onto the caret so the field holds no selected range.
            _field.stringPosition = _caret;
            _field.selectionStringAnchorPosition = _caret;
            _field.selectionStringFocusPosition = _caret;
            CaretMoved?.Invoke(_field, _caret);
        }

        private void ToggleCase()
        {
            _lowerCase = !_lowerCase;

            foreach (TMP_Text label in _letterLabels)
            {
                if (label != null)
                    label.text = _lowerCase ? label.text.ToLowerInvariant() : label.text.ToUpperInvariant();
            }
        }

        private void RefreshPreview()
        {
            if (_preview == null || _field == null)
                return;

            int limit = _field.characterLimit;

            bool invalid = _signatureEditor != null && !_signatureEditor.IsValid;
            bool atLimit = limit > 0 && _field.text.Length >= limit;
            // The counter turns red at the limit or when the signature editor reports the text as
            // invalid.
            string countColor = invalid || atLimit ? "#FF8080" : "#8899BB";
            string count = limit > 0
                ? $"  <size=60%><color={countColor}>{_field.text.Length}/{limit}</color></size>"
                : "";

            _preview.spriteAsset = _field.textComponent.spriteAsset;
            _preview.fontStyle = _field.textComponent.fontStyle;

            // The field's text may have changed from elsewhere while the popup is open
            _caret = Mathf.Clamp(_caret, 0, _field.text.Length);

            // Tags the player typed are shown as text, not applied
            _preview.text = SignatureFormat.Literal(_field.text.Substring(0, _caret))
                + (_caretVisible ? "<color=#FFD25A>|</color>" : "<color=#FFD25A00>|</color>")
                + SignatureFormat.Literal(_field.text.Substring(_caret)) + count;
        }

        /// <summary>
        /// Close the popup
        /// </summary>
        private void Close()
        {
            if (_cursor != null && _cursor.CurrentButton != null)
            {
                // The key is remembered per layout before the popup is destroyed.
                if (DigitsOnly)
                    s_digitKey = _cursor.CurrentButton.name;
                else
                    s_letterKey = _cursor.CurrentButton.name;
            }

            if (_field != null)
                ApplyCaret();

            // Clears the slot before onEndEdit runs, so a handler may open a new keyboard.
            if (s_open == this)
                s_open = null;

            foreach (MenuCursorController menu in _silenced)
            {
                if (menu != null)
                    menu.inputEnabled = true;
            }
            _silenced.Clear();

            // Close sends the field an end-edit, as finishing typing would
            if (_field != null)
                _field.onEndEdit.Invoke(_field.text);

            Destroy(gameObject);
        }

        private void RefreshCaretHints(InputScheme scheme)
        {
            if (_caretHints != null)
                _caretHints.gameObject.SetActive(scheme == InputScheme.Gamepad);
        }

        private void OnDestroy()
        {
            // The static event would otherwise keep a reference to this destroyed popup.
            KeyBinds.SchemeChanged -= RefreshCaretHints;

            if (s_open == this)
                s_open = null;

            // Covers destruction without Close, e.g. on scene unload; after Close the list is
            // already empty.
            foreach (MenuCursorController menu in _silenced)
            {
                if (menu != null)
                    menu.inputEnabled = true;
            }
        }
    }
}
