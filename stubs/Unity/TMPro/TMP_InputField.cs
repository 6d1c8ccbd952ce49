// Stand-in for TextMeshPro (the Unity text package): the input field and the dropdown. A click
// selects and focuses the field; typed characters (the host's type) go into the focused field,
// checked against its validation and character limit, and raise onValueChanged (so does Backspace,
// taking one out); losing the focus raises onEndEdit. A dropdown raises onValueChanged when its
// value changes. Nothing here is Unity's or the package's own code.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable, IPointerClickHandler
    {
        public enum CharacterValidation { None, Digit, Integer, Decimal, Alphanumeric, Name, Regex, EmailAddress, CustomValidator }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        [Serializable]
        public class SubmitEvent : UnityEvent<string> { }

        [SerializeField] protected TMP_Text m_TextComponent;
        [SerializeField] protected string m_Text = "";
        [SerializeField] protected int m_CharacterLimit;
        [SerializeField] protected CharacterValidation m_CharacterValidation;
        [SerializeField] protected bool m_ReadOnly;
        [SerializeField] protected bool m_RichText = true;
        [SerializeField] protected RectTransform m_TextViewport;
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent();
        bool focused;

        public TMP_Text textComponent { get => m_TextComponent; set => m_TextComponent = value; }
        public int characterLimit { get => m_CharacterLimit; set => m_CharacterLimit = value; }
        public CharacterValidation characterValidation { get => m_CharacterValidation; set => m_CharacterValidation = value; }
        public bool readOnly { get => m_ReadOnly; set => m_ReadOnly = value; }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public bool isFocused => focused;
        public bool richText { get => m_RichText; set => m_RichText = value; }
        public RectTransform textViewport { get => m_TextViewport; set => m_TextViewport = value; }

        int caret, selectionAnchor, selectionFocus;

        /// <summary>The caret as an index into the text.</summary>
        public int stringPosition { get => caret; set => caret = Mathf.Clamp(value, 0, m_Text.Length); }
        public int selectionStringAnchorPosition { get => selectionAnchor; set => selectionAnchor = Mathf.Clamp(value, 0, m_Text.Length); }
        public int selectionStringFocusPosition { get => selectionFocus; set => selectionFocus = Mathf.Clamp(value, 0, m_Text.Length); }

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        void SetText(string value, bool sendCallback)
        {
            value ??= "";
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
            if (m_Text == value) return;
            m_Text = value;
            caret = Mathf.Min(caret, value.Length);
            selectionAnchor = Mathf.Min(selectionAnchor, value.Length);
            selectionFocus = Mathf.Min(selectionFocus, value.Length);
            if (m_TextComponent != null) m_TextComponent.text = value;
            if (sendCallback) m_OnValueChanged.Invoke(m_Text);
        }

        /// <summary>
        /// Focus never selects the text in this stub, while TextMeshPro's field selects all of its
        /// text on focus by default.
        /// </summary>
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            // Focus puts the caret at the end of the text.
            if (!focused) caret = selectionAnchor = selectionFocus = m_Text.Length;
            focused = true;
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!focused) return;
            focused = false;
            m_OnEndEdit.Invoke(m_Text);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField();
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        /// <summary>Backspace, in the frame it is pressed: the selection or the character before the caret goes.</summary>
        void Update()
        {
            Keyboard keyboard = Keyboard.current;
            // Backspace is the only editing key handled here; TextMeshPro's field also handles
            // Delete, the arrow keys, Enter and the others.
            if (!focused || m_ReadOnly || keyboard == null || !keyboard[Key.Backspace].wasPressedThisFrame) return;
            int from = Mathf.Min(selectionAnchor, selectionFocus), to = Mathf.Max(selectionAnchor, selectionFocus);
            if (to == from && caret == 0) return;
            if (to == from) from = (to = caret) - 1;
            SetText(m_Text.Substring(0, from) + m_Text.Substring(to), true);
            caret = selectionAnchor = selectionFocus = from;
        }

        /// <summary>A typed character: put in at the caret (over a selection) when the field is focused, editable and the character fits.</summary>
        internal bool Append(char c)
        {
            if (!focused || m_ReadOnly || !IsInteractable()) return false;
            if (m_CharacterLimit > 0 && m_Text.Length >= m_CharacterLimit) return false;
            // Only Digit and Integer are checked in this stub; Decimal, Alphanumeric, Name, Regex,
            // EmailAddress and CustomValidator let any character through, while TextMeshPro
            // restricts each of them. For Integer, a '-' is accepted here only into empty text,
            // while TextMeshPro also takes it at the start of text that has no '-'.
            switch (m_CharacterValidation)
            {
                case CharacterValidation.Digit when !char.IsDigit(c):
                case CharacterValidation.Integer when !(char.IsDigit(c) || c == '-' && m_Text.Length == 0):
                    return false;
            }
            int from = Mathf.Min(selectionAnchor, selectionFocus), to = Mathf.Max(selectionAnchor, selectionFocus);
            if (to == from) from = to = caret;
            string next = m_Text.Substring(0, from) + c + m_Text.Substring(to);
            SetText(next, true);
            caret = selectionAnchor = selectionFocus = Mathf.Min(from + 1, m_Text.Length);
            return true;
        }
    }

    public class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] string m_Text;
            public OptionData() { }
            public OptionData(string text) => m_Text = text;
            public string text { get => m_Text; set => m_Text = value; }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int> { }

        [SerializeField] TMP_Text m_CaptionText;
        [SerializeField] int m_Value;
        [SerializeField] List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] DropdownEvent m_OnValueChanged = new DropdownEvent();

        public TMP_Text captionText { get => m_CaptionText; set => m_CaptionText = value; }
        public List<OptionData> options { get => m_Options; set => m_Options = value; }
        public DropdownEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public int value
        {
            get => m_Value;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(int input) => Set(input, false);

        void Set(int input, bool sendCallback)
        {
            int v = Mathf.Clamp(input, 0, Mathf.Max(0, m_Options.Count - 1));
            if (m_Value == v) return;
            m_Value = v;
            RefreshShownValue();
            if (sendCallback) m_OnValueChanged.Invoke(m_Value);
        }

        public void RefreshShownValue()
        {
            if (m_CaptionText != null)
                m_CaptionText.text = m_Value >= 0 && m_Value < m_Options.Count ? m_Options[m_Value].text : "";
        }

        /// <summary>
        /// These do nothing in this stub, while TextMeshPro's dropdown opens and closes its list of
        /// options.
        /// </summary>
        public void Show() { }
        public void Hide() { }
    }
}
