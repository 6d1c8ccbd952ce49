/*
 * Pointer forwarders for the level editor. Grid cells turn mouse buttons into the owner's cell
 * handlers, palette entries report selections and scrolls, and level-list rows report clicks. Each
 * needs its Init before events matter; without an owner or callback, events are ignored.
 */
using MelvaRex.Screen.Screens;
using UnityEngine;
using UnityEngine.EventSystems;

namespace MelvaRex.Screen
{
    /// <summary>
    /// Per-cell forwarder for the editor.
    /// </summary>
    public class LevelEditorCellClick : MonoBehaviour, IPointerDownHandler, IPointerEnterHandler, IPointerExitHandler
    {
        private LevelEditorScreen _owner;
        private int _index;

        public void Init(LevelEditorScreen owner, int index)
        {
            _owner = owner;
            _index = index;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // Edits are gated by AcceptsCellInput: right-click goes to the right handler,
            // middle-click clears, and left-click goes to the left handler.
            if (_owner == null || !_owner.AcceptsCellInput) return;
            if (eventData.button == PointerEventData.InputButton.Right)
            {
                _owner.HandleCellRightClick(_index);
                return;
            }
            if (eventData.button == PointerEventData.InputButton.Middle)
            {
                _owner.HandleCellClearClick(_index);
                return;
            }
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                _owner.HandleCellLeftClick(_index);
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Hover is updated before the input gate, so the hovered cell is tracked even while
            // edits are refused.
            _owner?.SetHoveredCell(_index);
            if (_owner == null || !_owner.AcceptsCellInput) return;
            // Drag painting: entering a cell with a button held applies that button's action, with
            // left taking priority over right and right over middle.
            var mouse = Controls.KeyBinds.MouseFor(Controls.KeyBinds.InputContext.Screen);
            if (mouse == null) return;
            if (mouse.leftButton.isPressed)
            {
                _owner.HandleCellLeftClick(_index);
                return;
            }
            if (mouse.rightButton.isPressed)
            {
                _owner.HandleCellRightClick(_index);
                return;
            }
            if (mouse.middleButton.isPressed)
            {
                _owner.HandleCellClearClick(_index);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _owner?.ClearHoveredCell(_index);
        }
    }

    public class LevelEditorPaletteClick : MonoBehaviour, IPointerClickHandler, IScrollHandler
    {
        private LevelEditorScreen _owner;
        private bool _isBonus;
        private int _value;
        private bool _forceNegative;

        /// <summary>
        /// Resets _forceNegative so that a reused component leaves negative mode.
        /// </summary>
        public void Init(LevelEditorScreen owner, bool isBonus, int value)
        {
            _owner = owner;
            _isBonus = isBonus;
            _value = value;
            _forceNegative = false;
        }

        public void InitNegative(LevelEditorScreen owner, int value)
        {
            _owner = owner;
            _isBonus = false;
            _value = value;
            _forceNegative = true;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (_owner == null) return;
            // Negative entries always report a right click, whichever button was pressed.
            bool rightClick = _forceNegative || eventData.button == PointerEventData.InputButton.Right;
            _owner.HandlePaletteSelectWithSource(_isBonus, _value, rightClick, transform as RectTransform);
        }

        public void OnScroll(PointerEventData eventData)
        {
            // Only bonus entries react to scrolling; upward scroll sends +1, and any other delta,
            // zero included, sends -1.
            if (_owner == null || !_isBonus)
                return;
            _owner.HandlePaletteBonusScroll(_value, eventData.scrollDelta.y > 0f ? 1 : -1);
        }
    }

    /// <summary>
    /// Forwards left clicks on an editor level-list row, reporting whether the click was a double click.
    /// </summary>
    public class LevelEditorLevelRowClick : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// Receives true for a double click.
        /// </summary>
        private System.Action<bool> _onClick;

        public void Init(System.Action<bool> onClick)
        {
            _onClick = onClick;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
                return;
            // Any clickCount of 2 or more counts as a double click, so triple clicks do too.
            _onClick?.Invoke(eventData.clickCount >= 2);
        }
    }
}
