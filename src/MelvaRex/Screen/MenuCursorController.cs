/*
 * Keeps a keyboard- or pad-driven cursor over a list of UI controls, highlighting one entry at a
 * time and turning menu input into moves, value changes and activations. Entries come either from
 * the serialized array or from BuildFromContainers, which collects buttons, input fields, sliders
 * and dropdowns under given transforms and sorts them top to bottom, then left to right, with
 * pinned items inserted by their order. Every Update first re-checks mouse movement, the pending
 * selection restore, usability changes, pulse, queued highlight redraws, extra wave texts and
 * container contents, and only then reads input. The last chosen control and index are remembered
 * across rebuilds and re-enables so the cursor returns to the same control, or to the nearest
 * usable index when that control is gone or disabled. Each MenuEntry owns its own look: highlight
 * colors, dimming of unusable controls, pulsing and extra labels or graphics lit together with it.
 */
using MelvaRex.Controls;
using MelvaRex.Sound;
using MelvaRex.Utils;
using MelvaRex.UI;
using MelvaRex.UI.Dialog;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace MelvaRex.Screen
{
    public class MenuCursorController : MonoBehaviour
    {
        /// <summary>
        /// Entries in navigation order; index 0 is the first entry reached from "no selection".
        /// Replaced as a whole by SetEntries and BuildFromContainers.
        /// </summary>
        public MenuEntry[] entries;

        public UnityEngine.UI.Button cancelButton;

        /// <summary>
        /// When false, Update still runs its visual ticks but ignores menu input, and hover
        /// selection is ignored too.
        /// </summary>
        public bool inputEnabled = true;

        [Header("Zvuk pohybu kurzoru (stejny princip jako herni kurzor)")]
        [SerializeField] private AudioSource audioSource;
        /// <summary>
        /// Random pitch for each move sound is picked between x and y, so repeated moves don't
        /// sound identical.
        /// </summary>
        [SerializeField] private Vector2 pitchRange = new Vector2(0.95f, 1.05f);

        [Tooltip("Ktere menu tenhle kurzor je - podle toho si vezme svuj zvuk pohybu z GameSounds (Assets/Resources/Game/GameSounds.asset). Default = zalozni zvuk.")]
        [SerializeField] private MenuCursorSound sound;

        /// <summary>
        /// Index of the highlighted entry, or -1 when nothing is selected; reset to -1 on enable
        /// and on every SetEntries.
        /// </summary>
        private int _currentIndex = -1;

        /// <summary>
        /// Control chosen by the last real selection; RestoreRememberedSelection looks it up by
        /// reference so a rebuilt entry list still lands on it.
        /// </summary>
        private Selectable _rememberedControl;
        /// <summary>
        /// Fallback position used when the remembered control is missing or unusable; the search
        /// starts here and spreads outward.
        /// </summary>
        private int _rememberedIndex;
        /// <summary>
        /// True while the cursor sits on a substitute entry; Update keeps calling
        /// RestoreRememberedSelection until the remembered control is usable again.
        /// </summary>
        private bool _restorePending;
        /// <summary>
        /// Set during RestoreRememberedSelection so SetIndex does not overwrite the remembered
        /// control with the substitute it picks.
        /// </summary>
        private bool _restoringSelection;

        /// <summary>
        /// Mouse position at enable or at IgnoreMouseUntilMoved; hover only selects after the
        /// pointer leaves it by more than 2 pixels.
        /// </summary>
        private Vector2 _mousePosAtEnable;
        private bool _mouseHasMoved;

        /// <summary>
        /// Containers passed to BuildFromContainers while this object was inactive; OnEnable builds
        /// from them.
        /// </summary>
        private Transform[] _pendingContainers;
        /// <summary>
        /// Containers of the last build, re-scanned every ResyncEveryFrames frames so added or
        /// removed controls rebuild the list.
        /// </summary>
        private Transform[] _builtContainers;
        private int _resyncCountdown;
        private const int ResyncEveryFrames = 10;
        /// <summary>
        /// Called once per button during BuildFromContainers; the returned function becomes that
        /// entry's onStep for left/right input.
        /// </summary>
        public System.Func<UnityEngine.UI.Button, System.Func<int, bool>> stepProvider;

        /// <summary>
        /// Kdyz hrac prave psal do policka (TMP_InputField), pri skonceni toho textu se kurzor znovu nerozhybe.
        /// </summary>
        private bool _wasTypingLastFrame;

        /// <summary>
        /// Used by MoveRow, which rebuilds the row grouping on every move, and by AdjustCurrent to
        /// switch between in-row moves and value changes.
        /// </summary>
        [Tooltip("Zapnute = polozky tvori mrizku: nahoru/dolu prepina rady, vlevo/vpravo chodi po rade.")]
        public bool gridNavigation;

        /// <summary>
        /// Compared against world-space y differences in SameRow and CompareLayout; with 12, items
        /// 10 units apart in y share a row, 13 units apart do not.
        /// </summary>
        [Tooltip("Jak daleko od sebe (v pixelech) uz jsou polozky v RUZNYCH radach.")]
        public float rowTolerance = 12f;

        /// <summary>
        /// Usability of each entry at the last check; null forces TickUsabilityChanges to take a
        /// fresh snapshot without reacting to changes.
        /// </summary>
        private bool[] _lastUsable;

        private AudioSource _ownAudioSource;
        /// <summary>
        /// Looked up on every access, so a change of sound takes effect on the next move.
        /// </summary>
        private AudioClip moveSound => GameSounds.Instance.MenuCursorMove(sound);

        public MenuCursorSound Sound
        {
            get => sound;
            set => sound = value;
        }

        /// <summary>
        /// Puts the cursor on the remembered control if an entry still holds it and it is usable;
        /// otherwise on the usable entry nearest the remembered index, checking forward before back
        /// at each distance. Example with 6 entries, remembered index 3 and only 1 and 5 usable:
        /// distance 0 fails at 3, distance 1 fails at 4 and 2, distance 2 finds 5.
        /// </summary>
        private void RestoreRememberedSelection()
        {
            // Pending stays true only when there is a control to return to and it was not found;
            // the fallback branch leaves it set so later frames can retry.
            _restorePending = _rememberedControl != null;
            _restoringSelection = true;
            try
            {
                if (entries == null || entries.Length == 0)
                    return;

                for (int i = 0; i < entries.Length; i++)
                {
                    if (entries[i] != null && entries[i].Control == _rememberedControl && IsUsable(i))
                    {
                        SetIndex(i, allowSound: false);
                        _restorePending = false;
                        return;
                    }
                }

                // Clamping keeps a stale index from a longer previous list inside the current one.
                int start = Mathf.Clamp(_rememberedIndex, 0, entries.Length - 1);
                for (int step = 0; step < entries.Length; step++)
                {
                    int forward = start + step;
                    int back = start - step;

                    if (forward < entries.Length && IsUsable(forward))
                    {
                        SetIndex(forward, allowSound: false);
                        return;
                    }

                    if (back >= 0 && IsUsable(back))
                    {
                        SetIndex(back, allowSound: false);
                        return;
                    }
                }
            }
            finally
            {
                // Cleared in finally so every early return still lets later SetIndex calls record
                // the selection.
                _restoringSelection = false;
            }
        }

        /// <summary>
        /// Starts from a clean state each time the menu shows: no highlight, no index and a fresh
        /// usability snapshot, then returns to the remembered control.
        /// </summary>
        private void OnEnable()
        {
            if (entries != null)
                foreach (var e in entries) e.ApplyHighlight(false);
            _currentIndex = -1;
            // Recording the pointer position here means a mouse resting over an item does not
            // select it until it actually moves.
            _mousePosAtEnable = Mouse.current != null ? Mouse.current.position.ReadValue() : Vector2.zero;
            _mouseHasMoved = false;
            _lastUsable = null;

            EnsureVisualOwnership();

            // Runs before any pending build; BuildFromContainers ends in SetEntries, which
            // restores the selection again on the new list.
            RestoreRememberedSelection();

            if (_pendingContainers != null)
            {
                BuildFromContainers(_pendingContainers);
            }
        }

        public void SetMuted(bool muted)
        {
            if (audioSource != null) audioSource.mute = muted;
        }

        public void SetVolume(float v)
        {
            if (audioSource != null) audioSource.volume = v;
        }

        /// <summary>
        /// Returns the assigned source when it can play, else a source on this object that is
        /// created on first need and reused; null when that one is disabled too.
        /// </summary>
        private AudioSource UsableAudioSource()
        {
            if (audioSource != null && audioSource.isActiveAndEnabled)
            {
                return audioSource;
            }

            if (_ownAudioSource == null)
            {
                _ownAudioSource = gameObject.GetComponent<AudioSource>();
                if (_ownAudioSource == null)
                {
                    _ownAudioSource = gameObject.AddComponent<AudioSource>();
                }

                // Mixer group, volume and spatial blend are copied only when the fallback source
                // is first set up, not on later calls.
                _ownAudioSource.playOnAwake = false;
                if (audioSource != null)
                {
                    _ownAudioSource.outputAudioMixerGroup = audioSource.outputAudioMixerGroup;
                    _ownAudioSource.volume = audioSource.volume;
                    _ownAudioSource.spatialBlend = audioSource.spatialBlend;
                }
            }

            // An inactive or disabled object cannot play, so null sends PlayMoveSound to the UiSfx
            // fallback.
            return _ownAudioSource.isActiveAndEnabled ? _ownAudioSource : null;
        }

        private void PlayMoveSound()
        {
            var source = UsableAudioSource();
            // Without a clip for this menu or a playable source, the shared UiSfx move sound plays
            // instead, if that instance exists.
            if (moveSound == null || source == null)
            {
                if (UiSfx.Instance != null)
                {
                    UiSfx.Instance.PlayCursorMove();
                }
                return;
            }

            // Stopping first restarts the clip on fast repeated moves instead of letting it keep
            // playing.
            source.Stop();
            source.pitch = Random.Range(pitchRange.x, pitchRange.y);
            source.clip = moveSound;
            source.Play();
        }

        /// <summary>
        /// Every ResyncEveryFrames frames re-collects the controls under the built containers and
        /// rebuilds only when the set differs from the current entries.
        /// </summary>
        private void TickContainerResync()
        {
            if (_builtContainers == null || !isActiveAndEnabled)
                return;
            // The countdown starts at 0, so the first call after a build checks at once; then
            // every 10th call checks.
            if (--_resyncCountdown > 0)
                return;
            _resyncCountdown = ResyncEveryFrames;

            _resyncBuffer.Clear();
            CollectCandidates(_builtContainers, _resyncBuffer);

            var current = entries != null ? entries.Length : 0;
            // Same count and every entry control present means the same set; a changed visual
            // order alone does not trigger a rebuild.
            var inSync = _resyncBuffer.Count == current;
            if (inSync)
            {
                for (var i = 0; i < current && inSync; i++)
                {
                    inSync = entries[i] != null && _resyncBuffer.Contains(entries[i].Control);
                }
            }

            if (!inSync)
            {
                BuildFromContainers(_builtContainers);
            }
        }

        /// <summary>
        /// Visual ticks run even while input is disabled, so highlight, pulse and resync keep
        /// working on a menu that is only displayed.
        /// </summary>
        private void Update()
        {
            if (!_mouseHasMoved && Mouse.current != null)
            {
                Vector2 dist = Mouse.current.position.ReadValue() - _mousePosAtEnable;
                // sqrMagnitude above 4 means the pointer moved more than 2 pixels since it was
                // recorded.
                if (dist.sqrMagnitude > 4f) _mouseHasMoved = true;
            }

            // Retries the return to the remembered control each frame while a substitute is
            // selected.
            if (_restorePending)
                RestoreRememberedSelection();

            TickUsabilityChanges();
            TickHighlightPulse();
            TickHighlightReassert();
            TickExtraWaves();
            TickContainerResync();

            if (!inputEnabled || entries == null || entries.Length == 0) return;

            // While the current entry's input field has focus, keys belong to the text and no menu
            // input is read.
            if (PlayerIsTypingHere())
            {
                _wasTypingLastFrame = true;
                return;
            }
            if (_wasTypingLastFrame)
            {
                _wasTypingLastFrame = false;
                return;
            }

            // Modal or screen context is passed to KeyBinds, which decides whether this cursor may
            // read input now.
            var context = InputContextOfThisCursor;
            if (!KeyBinds.Allows(context))
                return;

            // Down is +1 because entries are ordered top to bottom; both directions may fire in
            // one frame and their moves are applied in turn.
            if (KeyBinds.WasPressedOrRepeated(InputActionId.MenuDown, context))
                MoveSelection(1);
            if (KeyBinds.WasPressedOrRepeated(InputActionId.MenuUp, context))
                MoveSelection(-1);

            // Left and right change the current entry's value, or move within its row in grid
            // mode, rather than moving between rows.
            if (KeyBinds.WasPressedOrRepeated(InputActionId.MenuLeft, context))
                AdjustCurrent(-1);
            if (KeyBinds.WasPressedOrRepeated(InputActionId.MenuRight, context))
                AdjustCurrent(1);

            if (KeyBinds.WasPressed(InputActionId.MenuConfirm, context))
                ActivateCurrent();
        }

        /// <summary>
        /// True only when the entry under the cursor has an input field that currently has focus;
        /// other focused fields do not block navigation.
        /// </summary>
        private bool PlayerIsTypingHere()
        {
            if (entries == null || _currentIndex < 0 || _currentIndex >= entries.Length)
                return false;
            TMP_InputField field = entries[_currentIndex].inputField;
            return field != null && field.isFocused;
        }

        /// <summary>
        /// A cursor anywhere under a DialogInterface or ModalWhileActive reads input in the modal
        /// context, any other in the screen context.
        /// </summary>
        private KeyBinds.InputContext InputContextOfThisCursor
        {
            get
            {
                if (GetComponentInParent<DialogInterface>() != null)
                    return KeyBinds.InputContext.Modal;
                if (GetComponentInParent<ModalWhileActive>() != null)
                    return KeyBinds.InputContext.Modal;
                return KeyBinds.InputContext.Screen;
            }
        }

        /// <summary>
        /// Steps through entries with wrap-around, skipping unusable ones; after one full lap with
        /// nothing usable the selection stays.
        /// </summary>
        private void MoveSelection(int delta, bool allowSound = true)
        {
            if (gridNavigation)
            {
                MoveRow(delta, allowSound);
                return;
            }

            int index = _currentIndex;
            for (int step = 0; step < entries.Length; step++)
            {
                // Double modulo keeps the result non-negative: with 5 entries, index 0 and delta
                // -1, ((0 - 1) % 5 + 5) % 5 = 4.
                index = ((index + delta) % entries.Length + entries.Length) % entries.Length;
                if (IsUsable(index))
                {
                    SetIndex(index, allowSound);
                    return;
                }
            }
        }

        /// <summary>
        /// Watches each entry's usability; when the current entry becomes unusable the cursor moves
        /// to a substitute, any other change just redraws that entry's look.
        /// </summary>
        private void TickUsabilityChanges()
        {
            if (entries == null || entries.Length == 0)
                return;

            // A missing or wrongly sized snapshot is rebuilt without reacting, so a new entry list
            // does not look like a burst of changes.
            if (_lastUsable == null || _lastUsable.Length != entries.Length)
            {
                _lastUsable = new bool[entries.Length];
                for (int i = 0; i < entries.Length; i++)
                    _lastUsable[i] = IsUsable(i);
                return;
            }

            for (int i = 0; i < entries.Length; i++)
            {
                bool nowUsable = IsUsable(i);
                if (nowUsable == _lastUsable[i])
                    continue;
                _lastUsable[i] = nowUsable;

                // The remembered control is still this entry, so the restore picks the nearest
                // usable index and keeps retrying until it works again.
                if (i == _currentIndex && !nowUsable)
                {
                    RestoreRememberedSelection();
                    continue;
                }

                entries[i].ApplyHighlight(i == _currentIndex);
            }
        }

        /// <summary>
        /// Out of range or null entries are never usable; entries without a button or input field
        /// (sliders, dropdowns, labels) always count as usable.
        /// </summary>
        private bool IsUsable(int index)
        {
            if (index < 0 || index >= entries.Length) return false;
            MenuEntry entry = entries[index];
            if (entry == null) return false;

            Selectable s = entry.Visual;
            if (s == null) return true;

            // The object must be active in the hierarchy and the control interactable.
            return s.gameObject.activeInHierarchy && s.interactable;
        }

        /// <summary>
        /// Collects every entry sharing a row with index and sorts them by world x, left to right;
        /// an empty list for an out-of-range index.
        /// </summary>
        private List<int> RowOf(int index)
        {
            var row = new List<int>();
            if (entries == null || index < 0 || index >= entries.Length)
                return row;
            for (int i = 0; i < entries.Length; i++)
            {
                if (SameRow(index, i))
                    row.Add(i);
            }
            row.Sort((a, b) =>
            {
                Vector2 pa = EntryPosition(a);
                Vector2 pb = EntryPosition(b);
                return pa.x.CompareTo(pb.x);
            });
            return row;
        }

        /// <summary>
        /// Parent and child share a row; entries in different blocks (scroll views or
        /// MenuCursorColumn subtrees) never do; otherwise the y gap decides.
        /// </summary>
        private bool SameRow(int a, int b)
        {
            if (a == b) return true;
            Transform ta = EntryTransform(a);
            Transform tb = EntryTransform(b);
            if (ta != null && tb != null)
            {
                if (ta.IsChildOf(tb) || tb.IsChildOf(ta)) return true;
                if (BlockOf(ta) != BlockOf(tb)) return false;
            }
            // Entries without any transform sit at position zero, so they group with whatever lies
            // near y = 0.
            float distance = Mathf.Abs(EntryPosition(a).y - EntryPosition(b).y);
            return distance <= rowTolerance;
        }

        /// <summary>
        /// The first assigned of button, slider, dropdown, input field and label supplies the
        /// position used for row and layout decisions.
        /// </summary>
        private Transform EntryTransform(int index)
        {
            MenuEntry entry = entries[index];
            if (entry.button != null) return entry.button.transform;
            if (entry.slider != null) return entry.slider.transform;
            if (entry.dropdown != null) return entry.dropdown.transform;
            if (entry.inputField != null) return entry.inputField.transform;
            return entry.labelText != null ? entry.labelText.transform : null;
        }

        private Vector2 EntryPosition(int index)
        {
            Transform t = EntryTransform(index);
            return t != null ? (Vector2)t.position : Vector2.zero;
        }

        /// <summary>
        /// Moves up or down by whole rows, keeping the horizontal position as close as possible;
        /// with no selection it picks entry 0.
        /// </summary>
        private void MoveRow(int delta, bool allowSound = true)
        {
            if (entries == null || entries.Length == 0) return;
            if (_currentIndex < 0)
            {
                SetIndex(0, allowSound);
                return;
            }

            // x of the current entry is kept so that moving between rows lands on the nearest
            // column.
            float keepX = EntryPosition(_currentIndex).x;

            // Rows are rebuilt on every call from current positions, so moving or animated layouts
            // are handled without caching.
            var rows = new List<List<int>>();
            var taken = new HashSet<int>();
            var order = new List<int>();
            for (int i = 0; i < entries.Length; i++) order.Add(i);
            // Sorts all indices top to bottom, then left to right; entries without a transform
            // fall back to a plain y comparison.
            order.Sort((a, b) =>
            {
                Transform ta = EntryTransform(a);
                Transform tb = EntryTransform(b);
                if (ta == null || tb == null)
                {
                    Vector2 pb = EntryPosition(b);
                    Vector2 pa = EntryPosition(a);
                    return pb.y.CompareTo(pa.y);
                }
                return CompareLayout(ta, tb, rowTolerance);
            });
            // Each row is built from its first unassigned member in that order, and its members
            // are marked taken so no entry is placed in two rows.
            foreach (int i in order)
            {
                if (taken.Contains(i)) continue;
                List<int> row = RowOf(i);
                foreach (int r in row) taken.Add(r);
                rows.Add(row);
            }

            int currentRowIndex = rows.FindIndex(r => r.Contains(_currentIndex));
            if (currentRowIndex < 0)
            {
                SetIndex(0, allowSound);
                return;
            }

            // Wraps row indices: with 4 rows, current row 0 and delta -1 the target is row 3.
            int targetRowIndex = ((currentRowIndex + delta) % rows.Count + rows.Count) % rows.Count;
            List<int> targetRow = rows[targetRowIndex];

            // Picks the usable entry in the target row with the smallest x distance to keepX; ties
            // keep the earlier, leftmost one.
            int best = -1;
            float bestDistance = float.MaxValue;
            foreach (int i in targetRow)
            {
                if (!IsUsable(i)) continue;
                float dx = Mathf.Abs(EntryPosition(i).x - keepX);
                if (dx < bestDistance)
                {
                    bestDistance = dx;
                    best = i;
                }
            }

            // With nothing usable in the target row, rows further in the same direction are tried,
            // taking the leftmost usable entry of each. With 4 rows, current row 1 and delta 1,
            // steps 2, 3 and 4 try rows 3, 0 and finally the current row 1.
            if (best < 0)
            {
                for (int step = 2; step <= rows.Count; step++)
                {
                    int fallbackRow = ((currentRowIndex + delta * step) % rows.Count + rows.Count) % rows.Count;
                    foreach (int i in rows[fallbackRow])
                    {
                        if (!IsUsable(i)) continue;
                        best = i;
                        break;
                    }
                    if (best >= 0) break;
                }
            }

            if (best >= 0) SetIndex(best, allowSound);
        }

        /// <summary>
        /// Moves left or right inside the current row with wrap-around, skipping unusable entries;
        /// single-entry rows do nothing.
        /// </summary>
        private void MoveWithinRow(int delta)
        {
            List<int> row = RowOf(_currentIndex);
            if (row.Count <= 1) return;
            int pos = row.IndexOf(_currentIndex);
            if (pos < 0) return;

            for (int step = 1; step <= row.Count; step++)
            {
                int target = row[((pos + delta * step) % row.Count + row.Count) % row.Count];
                if (IsUsable(target))
                {
                    SetIndex(target);
                    return;
                }
            }
        }

        /// <summary>
        /// Public selection always plays the move sound when the cursor actually moves from another
        /// entry.
        /// </summary>
        public void SetIndex(int index)
        {
            SetIndex(index, allowSound: true);
        }

        /// <summary>
        /// Hover selection needs input enabled, no rebinding in progress, a moved mouse and a
        /// usable entry.
        /// </summary>
        public void SetIndexFromHover(int index)
        {
            if (!inputEnabled || KeyBinds.IsRebinding)
                return;
            if (!_mouseHasMoved)
                return;
            if (!IsUsable(index))
                return;
            SetIndex(index, allowSound: true);
        }

        /// <summary>
        /// Hover is ignored again until the pointer moves more than 2 pixels from where it is now.
        /// </summary>
        public void IgnoreMouseUntilMoved()
        {
            _mousePosAtEnable = Mouse.current != null ? Mouse.current.position.ReadValue() : Vector2.zero;
            _mouseHasMoved = false;
        }

        /// <summary>
        /// Central selection step: records the choice, leaves any previous input field, swaps the
        /// highlight, plays the sound and scrolls the new entry into view.
        /// </summary>
        private void SetIndex(int index, bool allowSound)
        {
            if (entries == null || index < 0 || index >= entries.Length)
                return;

            // Only choices outside RestoreRememberedSelection are remembered; a real choice also
            // cancels any pending restore.
            if (!_restoringSelection)
            {
                _rememberedControl = entries[index].Control;
                _rememberedIndex = index;
                _restorePending = false;
            }

            // Reselecting the current entry still updates the remembered choice above but changes
            // nothing visible.
            if (index == _currentIndex) return;

            bool hadPrevious = _currentIndex >= 0 && _currentIndex < entries.Length;
            if (hadPrevious)
            {
                // Leaving an input field ends editing and clears the EventSystem selection, so
                // typed keys stop reaching the field once the cursor moves away.
                TMP_InputField prevField = entries[_currentIndex].inputField;
                if (prevField != null)
                {
                    if (prevField.isFocused)
                    {
                        prevField.DeactivateInputField();
                    }

                    EventSystem es = EventSystem.current;
                    if (es != null && es.currentSelectedGameObject == prevField.gameObject)
                    {
                        es.SetSelectedGameObject(null);
                    }
                }
                entries[_currentIndex].ApplyHighlight(false);
            }

            _currentIndex = index;
            entries[_currentIndex].ApplyHighlight(true);
            // Sound only plays for a move from an existing selection, so the first placement after
            // enable or rebuild is silent.
            if (hadPrevious && allowSound) PlayMoveSound();
            ScrollIntoView(entries[_currentIndex]);
        }

        /// <summary>
        /// Shared corner buffer for ScrollIntoView, reused across calls and instances to avoid
        /// allocating each time.
        /// </summary>
        private static readonly Vector3[] _corners = new Vector3[4];

        /// <summary>
        /// Shifts the content of the nearest vertical ScrollRect just enough to bring the entry
        /// fully inside the viewport.
        /// </summary>
        private static void ScrollIntoView(MenuEntry entry)
        {
            // Only the button, input field, slider or dropdown is scrolled to; label-only entries
            // do nothing.
            Selectable visual = entry?.Visual ?? (Selectable)entry?.slider ?? entry?.dropdown;
            Component control = visual;
            if (control == null)
                return;
            ScrollRect scroll = control.GetComponentInParent<ScrollRect>();
            if (scroll == null || scroll.content == null || !scroll.vertical)
                return;
            RectTransform view = scroll.viewport != null ? scroll.viewport : scroll.transform as RectTransform;
            RectTransform item = control.transform as RectTransform;
            if (item == null)
                return;
            // World corners 0 and 1 are bottom-left and top-left, giving the bottom and top edges
            // in world y.
            view.GetWorldCorners(_corners);
            float viewBottom = _corners[0].y, viewTop = _corners[1].y;
            item.GetWorldCorners(_corners);
            float itemBottom = _corners[0].y, itemTop = _corners[1].y;
            // Positive delta means the item sticks out above the view, negative means below; an
            // item taller than the view aligns by its top.
            float delta = 0f;
            if (itemTop > viewTop) delta = itemTop - viewTop;
            else if (itemBottom < viewBottom) delta = itemBottom - viewBottom;
            // Gaps under half a unit are ignored so rounding does not cause constant small
            // scrolling.
            if (Mathf.Abs(delta) < 0.5f) return;
            scroll.StopMovement();
            RectTransform content = scroll.content;
            // Delta is in world units; dividing by the parent's world y scale converts it into the
            // content's local units. Example: item top 520, view top 500, scale 2 gives delta 20
            // and moves the content down by 10.
            float scale = content.parent != null && content.parent.lossyScale.y != 0f ? content.parent.lossyScale.y : 1f;
            content.anchoredPosition -= new Vector2(0f, delta / scale);
        }

        /// <summary>
        /// One cursor stop: the control it drives, its label and the extra graphics that light up
        /// with it, plus cached original colors for undoing the highlight.
        /// </summary>
        [System.Serializable]
        public class MenuEntry
        {
            public Button button;
            public Slider slider;
            public TMP_Dropdown dropdown;

            public TMP_InputField inputField;
            public WaveText waveText;

            public TMP_Text labelText;

            /// <summary>
            /// Used for the label when lit and as the fill color unless highlightButtonWithLabel is
            /// set.
            /// </summary>
            public Color labelHighlightColor = new Color(1f, 0.85f, 0.2f);

            public Color buttonHighlightColor = new Color(0.35f, 1f, 0.15f, 1f);

            /// <summary>
            /// Label color before the first highlight; cached once and restored when the entry is
            /// no longer lit.
            /// </summary>
            private Color _labelOriginalColor;
            private bool _labelColorCached;

            /// <summary>
            /// Texts colored with the label highlight while the entry is lit; set through SetExtras
            /// so their original colors are re-cached.
            /// </summary>
            public TMP_Text[] extraLabels;

            public Graphic[] extraGraphics;

            /// <summary>
            /// Wave texts switched by the controller's TickExtraWaves, not by ApplyHighlight.
            /// </summary>
            public WaveText[] extraWaves;

            private Color[] _extraLabelOriginalColors;
            private bool _extraColorsCached;

            /// <summary>
            /// When set, the button's target graphic is tinted for the highlight and the alpha
            /// dimming of ApplyUsableLook is skipped.
            /// </summary>
            public bool useButtonHighlightColor;

            /// <summary>
            /// When set, the button fill uses buttonHighlightColor and pulses together with the
            /// label.
            /// </summary>
            public bool highlightButtonWithLabel;

            /// <summary>
            /// Sipka vlevo/vpravo polozku aktivuje, pokud nema posuvnik, vyberovy seznam ani krok.
            /// </summary>
            public bool arrowsActivate;

            /// <summary>
            /// Krok pro tlacitko-stepper, vyrobeny pres stepProvider.
            /// Vraci, jestli se neco opravdu zmenilo - kvuli zvuku.
            /// </summary>
            public System.Func<int, bool> onStep;

            /// <summary>
            /// Alpha given to every graphic of an unusable control by ApplyUsableLook.
            /// </summary>
            public const float DisabledAlpha = 0.4f;

            private Color[] _extraGraphicOriginalColors;

            private Color GraphicHighlightColor =>
                highlightButtonWithLabel ? buttonHighlightColor : labelHighlightColor;

            /// <summary>
            /// The button if there is one, else the input field; only these have usability, hover
            /// targets and button tinting.
            /// </summary>
            public Selectable Visual => button != null ? (Selectable)button : inputField;

            /// <summary>
            /// Falls back to the slider, then the dropdown, so every entry type can be matched
            /// against a control.
            /// </summary>
            public Selectable Control => Visual != null ? Visual : (slider != null ? (Selectable)slider : dropdown);

            /// <summary>
            /// Draws the entry lit or unlit; it can only be lit when its control is usable, and
            /// extras, dimming, fill tint and label or wave text follow.
            /// </summary>
            public void ApplyHighlight(bool on)
            {
                Selectable visual = Visual;
                bool usable = visual == null || visual.interactable;
                bool lit = on && usable;

                // -1 tells ApplyExtras to restore original colors; 1 is the full highlight.
                ApplyExtras(lit ? 1f : -1f);
                ApplyUsableLook(usable);

                if (useButtonHighlightColor || highlightButtonWithLabel)
                {
                    if (visual != null && visual.targetGraphic != null)
                    {
                        ColorBlock colors = visual.colors;
                        Color highlight = highlightButtonWithLabel ? GraphicHighlightColor : CursorColorFor(colors);
                        // Unlit entries go back to their own normal or disabled color, so this
                        // call fully replaces the tint for all three states.
                        Color target = lit ? highlight : usable ? colors.normalColor : colors.disabledColor;
                        visual.targetGraphic.CrossFadeColor(target, colors.fadeDuration, ignoreTimeScale: true, useAlpha: true);
                    }
                }

                // A wave text replaces the label color change entirely.
                if (waveText != null)
                {
                    waveText.SetHighlighted(lit);
                    return;
                }

                if (labelText == null) return;

                // The original label color is cached on the first call, so later calls can restore
                // it.
                if (!_labelColorCached)
                {
                    _labelOriginalColor = labelText.color;
                    _labelColorCached = true;
                }
                labelText.color = lit ? labelHighlightColor : _labelOriginalColor;
            }

            /// <summary>
            /// Barva zvyrazneni pro vlastni tlacitko: jeho zvyraznena barva, nebo <see cref="labelHighlightColor"/>,
            /// kdyz tlacitko nema viditelny popisek nebo se zvyraznena barva skoro nelisi od normalni.
            /// </summary>
            private Color CursorColorFor(ColorBlock colors)
            {
                // Example: highlighted (0.96, 0.96, 0.96, 1) against normal (1, 1, 1, 1) differs
                // by 0.04 per channel, below 0.06, so the label highlight color is used instead.
                Color color = colors.highlightedColor;
                if (!HasVisibleLabel() || IsIndistinguishable(color, colors.normalColor))
                    color = labelHighlightColor;
                return color;
            }

            /// <summary>
            /// Sets the alpha of every graphic under the control, inactive ones included, to full
            /// or DisabledAlpha depending on usability.
            /// </summary>
            private void ApplyUsableLook(bool usable)
            {
                Selectable visual = Visual;
                if (visual == null || useButtonHighlightColor)
                    return;

                // Controls with a LockedButtonFeedback are left to that component.
                if (visual.GetComponent<LockedButtonFeedback>() != null)
                    return;

                float target = usable ? 1f : DisabledAlpha;
                foreach (Graphic g in visual.GetComponentsInChildren<Graphic>(true))
                {
                    // Alpha is only written when it differs, since this runs on each redraw of
                    // each entry.
                    if (g.canvasRenderer != null && !Mathf.Approximately(g.canvasRenderer.GetAlpha(), target))
                        g.canvasRenderer.SetAlpha(target);
                }
            }

            /// <summary>
            /// True when all four channels differ by less than 0.06.
            /// </summary>
            private static bool IsIndistinguishable(Color a, Color b)
            {
                return Mathf.Abs(a.r - b.r) < 0.06f
                       && Mathf.Abs(a.g - b.g) < 0.06f
                       && Mathf.Abs(a.b - b.b) < 0.06f
                       && Mathf.Abs(a.a - b.a) < 0.06f;
            }

            /// <summary>
            /// Dims the lit colors by brightness each frame while selected; alpha is kept at the
            /// highlight's alpha so only color darkens.
            /// </summary>
            public void ApplyHighlightPulse(float brightness)
            {
                ApplyExtras(brightness);

                Selectable visual = Visual;
                if (highlightButtonWithLabel && visual != null && visual.interactable && visual.targetGraphic != null)
                {
                    Color pulsedFill = GraphicHighlightColor * brightness;
                    pulsedFill.a = GraphicHighlightColor.a;
                    visual.targetGraphic.CrossFadeColor(pulsedFill, 0f, ignoreTimeScale: true, useAlpha: true);
                }

                // Wave texts handle their own animation, so label and fallback fill pulsing stop
                // here.
                if (waveText != null)
                    return;

                // Without a visible label, an interactable button with button highlight coloring
                // pulses its fill instead.
                if (!HasVisibleLabel())
                {
                    Selectable v = Visual;
                    if (!useButtonHighlightColor || v == null || v.targetGraphic == null)
                        return;
                    if (!v.interactable)
                        return;
                    Color fill = GraphicHighlightColor * brightness;
                    fill.a = GraphicHighlightColor.a;
                    v.targetGraphic.CrossFadeColor(fill, 0f, ignoreTimeScale: true, useAlpha: true);
                    return;
                }

                // The label is only pulsed after ApplyHighlight has cached its original color, so
                // it can be restored later.
                if (!_labelColorCached)
                    return;

                Color target = labelHighlightColor * brightness;
                target.a = labelHighlightColor.a;
                labelText.color = target;
            }

            /// <summary>
            /// Replaces the extra targets and clears the cache, so the next ApplyExtras stores
            /// their current colors as originals.
            /// </summary>
            public void SetExtras(TMP_Text[] labels, Graphic[] graphics)
            {
                extraLabels = labels;
                extraGraphics = graphics;
                _extraColorsCached = false;
            }

            /// <summary>
            /// Non-negative brightness lights every extra label and graphic at that brightness; a
            /// negative value restores the colors cached on the first call after SetExtras.
            /// </summary>
            private void ApplyExtras(float brightness)
            {
                bool hasLabels = extraLabels != null && extraLabels.Length > 0;
                bool hasGraphics = extraGraphics != null && extraGraphics.Length > 0;
                if (!hasLabels && !hasGraphics)
                    return;

                if (!_extraColorsCached)
                {
                    if (hasLabels)
                    {
                        _extraLabelOriginalColors = new Color[extraLabels.Length];
                        for (int i = 0; i < extraLabels.Length; i++)
                        {
                            if (extraLabels[i] != null)
                                _extraLabelOriginalColors[i] = extraLabels[i].color;
                        }
                    }
                    if (hasGraphics)
                    {
                        _extraGraphicOriginalColors = new Color[extraGraphics.Length];
                        for (int i = 0; i < extraGraphics.Length; i++)
                        {
                            if (extraGraphics[i] != null)
                                _extraGraphicOriginalColors[i] = extraGraphics[i].color;
                        }
                    }
                    _extraColorsCached = true;
                }

                // -1 from ApplyHighlight means unlit; 0 to 1 from lit or pulse calls means lit at
                // that brightness.
                bool lit = brightness >= 0f;

                Color labelColor = labelHighlightColor * Mathf.Max(0f, brightness);
                labelColor.a = labelHighlightColor.a;
                Color fillColor = GraphicHighlightColor * Mathf.Max(0f, brightness);
                fillColor.a = GraphicHighlightColor.a;

                if (hasLabels)
                {
                    for (int i = 0; i < extraLabels.Length; i++)
                    {
                        if (extraLabels[i] == null) continue;
                        extraLabels[i].color = lit ? labelColor : _extraLabelOriginalColors[i];
                    }
                }

                if (hasGraphics)
                {
                    for (int i = 0; i < extraGraphics.Length; i++)
                    {
                        if (extraGraphics[i] == null) continue;
                        extraGraphics[i].CrossFadeColor(
                            lit ? fillColor : _extraGraphicOriginalColors[i],
                            0f,
                            ignoreTimeScale: true,
                            useAlpha: true);
                    }
                }
            }

            /// <summary>
            /// A label counts as visible only if it is active, enabled, has non-blank text and
            /// alpha above 0.01.
            /// </summary>
            private bool HasVisibleLabel()
            {
                if (labelText == null)
                    return false;
                if (!labelText.gameObject.activeInHierarchy)
                    return false;
                if (!labelText.enabled)
                    return false;
                if (string.IsNullOrWhiteSpace(labelText.text))
                    return false;
                return labelText.color.a > 0.01f;
            }
        }

        /// <summary>
        /// Pulsing of the current entry runs in TickHighlightPulse.
        /// </summary>
        [Tooltip("Zvyrazni polozku pulzujici zlatou barvou popisku - pro obrazovky, jejichz tlacitka nemaji duhove napisy (nejlepsi skore, replay). Sahá VYHRADNE na barvu, nikdy na layout.")]
        public bool pulseLabelHighlight;

        [Tooltip("Jak rychle zvyrazneni pulzuje (pulzu za sekundu).")]
        [SerializeField] private float pulseSpeed = 1.6f;
        /// <summary>
        /// With 0.28 the brightness swings between 0.72 and 1.0.
        /// </summary>
        [Tooltip("Jak silne zvyrazneni pulzuje (0 = vubec, 1 = az do cerna).")]
        [SerializeField, Range(0f, 1f)] private float pulseAmount = 0.28f;

        /// <summary>
        /// Fraction of a slider's full range per arrow press; sliders with whole numbers always
        /// step by 1.
        /// </summary>
        [Tooltip("O kolik se posune posuvnik pri jednom stisku sipky vlevo/vpravo.")]
        [SerializeField] private float sliderStep = 0.05f;

        /// <summary>
        /// Sine pulse in 0..1 at pulseSpeed cycles per unscaled second, so it keeps running while
        /// time is paused.
        /// </summary>
        private void TickHighlightPulse()
        {
            if (entries == null || _currentIndex < 0 || _currentIndex >= entries.Length)
                return;

            // Brightness is 1 - pulseAmount * (1 - pulse): with 0.28 it is 1.0 at the peak and
            // 0.72 at the trough.
            float pulse = Mathf.Sin(Time.unscaledTime * pulseSpeed * Mathf.PI * 2f) * 0.5f + 0.5f;
            entries[_currentIndex].ApplyHighlightPulse(1f - pulseAmount * (1f - pulse));
        }

        /// <summary>
        /// Builds entries from the controls under the containers; while this object is inactive the
        /// containers are stored and OnEnable builds later.
        /// </summary>
        public void BuildFromContainers(params Transform[] containers)
        {
            if (!gameObject.activeInHierarchy)
            {
                _pendingContainers = containers;
                return;
            }
            _pendingContainers = null;

            // Candidates in scan order; they are split into layout-sorted ones and ones pinned by
            // a MenuCursorItem with forceOrder.
            var found = new List<Selectable>();
            CollectCandidates(containers, found);
            _builtContainers = containers;
            var ordered = new List<Selectable>();
            var pinned = new List<(Selectable control, int order)>();
            foreach (var control in found)
            {
                MenuCursorItem item = control.GetComponent<MenuCursorItem>();
                if (item != null && item.forceOrder)
                {
                    pinned.Add((control, item.order));
                }
                else
                {
                    ordered.Add(control);
                }
            }
            // Unpinned controls sort by CompareLayout: higher first, and left to right within
            // rowTolerance.
            ordered.Sort((a, b) => CompareLayout(a.transform, b.transform, rowTolerance));
            pinned.Sort((a, b) => a.order.CompareTo(b.order));
            found = ordered;
            // Pinned controls are inserted in ascending order, each index clamped into the list.
            // Example: 3 sorted controls, pins 0 and 10: the first goes to index 0, the second
            // clamps to 4 and lands at the end.
            foreach (var (control, order) in pinned)
            {
                found.Insert(Mathf.Clamp(order, 0, found.Count), control);
            }

            var newEntries = new List<MenuEntry>();
            for (int i = 0; i < found.Count; i++)
            {
                Selectable sel = found[i];
                MenuCursorItem item = sel.GetComponent<MenuCursorItem>();

                // A slider takes its label from a direct child named "Label", which may also carry
                // a wave text.
                var slider = sel as Slider;
                if (slider != null)
                {
                    Transform labelTr = slider.transform.Find("Label");
                    newEntries.Add(new MenuEntry
                    {
                        slider = slider,
                        labelText = labelTr != null ? labelTr.GetComponent<TMP_Text>() : null,
                        waveText = labelTr != null ? labelTr.GetComponent<WaveText>() : null,
                    });
                    continue;
                }

                // A dropdown uses its caption text as the label, so the selected option's text is
                // the one colored.
                var dropdown = sel as TMP_Dropdown;
                if (dropdown != null)
                {
                    newEntries.Add(new MenuEntry { dropdown = dropdown, labelText = dropdown.captionText });
                    continue;
                }

                Button btn = sel as Button;
                TMP_InputField inputField = sel as TMP_InputField;
                WaveText wave = sel.GetComponentInChildren<WaveText>(true);
                // An inactive wave text is dropped so it does not stop the button from using its
                // own tint.
                if (wave != null && !wave.gameObject.activeInHierarchy) wave = null;
                // Input fields get no label, because their child texts hold what the player types.
                TMP_Text label = inputField != null ? null : sel.GetComponentInChildren<TMP_Text>(true);
                newEntries.Add(new MenuEntry
                {
                    button = btn,
                    inputField = inputField,
                    waveText = wave,
                    labelText = label,
                    useButtonHighlightColor = wave == null,
                    highlightButtonWithLabel = item != null && item.highlightButtonWithLabel,
                    buttonHighlightColor = item != null ? item.buttonHighlightColor : new Color(0.35f, 1f, 0.15f, 1f),
                    arrowsActivate = item != null && item.arrowsActivate,
                    onStep = btn != null && stepProvider != null ? stepProvider(btn) : null
                });
                // Extras set earlier through SetEntryHighlightExtras are reapplied to the rebuilt
                // entry for the same button.
                if (btn != null && _rememberedExtras.TryGetValue(btn, out var rememberedExtras))
                {
                    newEntries[newEntries.Count - 1].SetExtras(rememberedExtras.Item1, rememberedExtras.Item2);
                }

                // The item's alsoHighlight list is split: wave texts go to extraWaves, texts
                // become extra labels and other graphics become extra fills.
                if (item != null && item.alsoHighlight != null && item.alsoHighlight.Length > 0)
                {
                    var labels = new List<TMP_Text>();
                    var fills = new List<Graphic>();
                    var waves = new List<WaveText>();
                    foreach (var target in item.alsoHighlight)
                    {
                        if (target == null)
                            continue;
                        WaveText wv = target.GetComponent<WaveText>();
                        if (wv != null)
                        {
                            waves.Add(wv);
                            continue;
                        }
                        TMP_Text txt = target as TMP_Text;
                        if (txt != null)
                            labels.Add(txt);
                        else
                            fills.Add(target);
                    }
                    MenuEntry added = newEntries[newEntries.Count - 1];
                    added.extraWaves = waves.ToArray();
                    // These extras replace any remembered ones set just above.
                    if (labels.Count > 0 || fills.Count > 0)
                        added.SetExtras(labels.ToArray(), fills.ToArray());
                }
            }

            SetEntries(newEntries.ToArray());
        }

        /// <summary>
        /// Orders two transforms for menu navigation; a child sorts after its parent. Inside one
        /// block, or with no block, the transforms' own rest positions are compared; otherwise a
        /// transform that has a block is represented by that block's rest position, so a whole
        /// scroll view or column sorts as one unit. Higher y comes first; y within tolerance falls
        /// back to x. Example: (100, 300) vs (50, 295) with 12: the 5 gap is within tolerance, so
        /// the one at x 50 comes first.
        /// </summary>
        public static int CompareLayout(Transform a, Transform b, float tolerance)
        {
            if (a != b)
            {
                if (a.IsChildOf(b)) return 1;
                if (b.IsChildOf(a)) return -1;
            }
            Transform blockA = BlockOf(a);
            Transform blockB = BlockOf(b);
            Vector2 pa = RestPosition(blockA == blockB || blockA == null ? a : blockA);
            Vector2 pb = RestPosition(blockA == blockB || blockB == null ? b : blockB);
            if (Mathf.Abs(pa.y - pb.y) > tolerance)
                return pb.y.CompareTo(pa.y);
            return pa.x.CompareTo(pb.x);
        }

        /// <summary>
        /// Nearest ancestor, or the transform itself, with a ScrollRect or MenuCursorColumn; null
        /// when there is none.
        /// </summary>
        private static Transform BlockOf(Transform t)
        {
            for (Transform p = t; p != null; p = p.parent)
            {
                if (p.GetComponent<ScrollRect>() != null || p.GetComponent<MenuCursorColumn>() != null)
                    return p;
            }
            return null;
        }

        /// <summary>
        /// Subtracts each ancestor's EntranceEffect offset, converted from its parent's space to
        /// world space, so sorting uses where items end up rather than where an entrance animation
        /// holds them.
        /// </summary>
        private static Vector2 RestPosition(Transform t)
        {
            Vector3 pos = t.position;
            for (Transform p = t; p != null && p.parent != null; p = p.parent)
            {
                EntranceEffect entrance = p.GetComponent<EntranceEffect>();
                if (entrance != null)
                    pos -= p.parent.TransformVector(entrance.OffsetFromRest);
            }
            return pos;
        }

        /// <summary>
        /// Appends active buttons, input fields, sliders and dropdowns under each container; nested
        /// or repeated containers add each control only once.
        /// </summary>
        private static void CollectCandidates(Transform[] containers, List<Selectable> found)
        {
            if (containers == null)
                return;
            foreach (var container in containers)
            {
                if (container == null) continue;
                foreach (var s in container.GetComponentsInChildren<Selectable>(includeInactive: false))
                {
                    if (!(s is Button || s is TMP_InputField || s is Slider || s is TMP_Dropdown)) continue;
                    if (!s.gameObject.activeInHierarchy) continue;
                    if (found.Contains(s)) continue;
                    // MenuCursorIgnore opts a control out of the cursor.
                    if (s.GetComponent<MenuCursorIgnore>() != null) continue;
                    // Buttons inside a dropdown are skipped; the dropdown itself is the entry.
                    if (s is Button && s.GetComponentInParent<TMP_Dropdown>() != null) continue;
                    found.Add(s);
                }
            }
        }

        /// <summary>
        /// Pozadavek, ktery vyrizuje az <see cref="TickHighlightReassert"/> v dalsim <c>Update</c>.
        /// </summary>
        private bool _reassertHighlightQueued;

        /// <summary>
        /// Lights the extra wave texts of the current usable entry and unlights all others; a wave
        /// text shared with the current entry stays lit.
        /// </summary>
        private void TickExtraWaves()
        {
            if (entries == null)
                return;

            WaveText[] current =
                _currentIndex >= 0 && _currentIndex < entries.Length && IsUsable(_currentIndex)
                    ? entries[_currentIndex].extraWaves
                    : null;

            for (int e = 0; e < entries.Length; e++)
            {
                WaveText[] waves = entries[e] != null ? entries[e].extraWaves : null;
                if (waves == null)
                    continue;
                foreach (WaveText wv in waves)
                {
                    if (wv == null)
                        continue;
                    bool lit = current != null && System.Array.IndexOf(current, wv) >= 0;
                    // SetHighlighted is only called on a change, since this runs every frame.
                    if (wv.IsHighlighted != lit)
                        wv.SetHighlighted(lit);
                }
            }
        }

        /// <summary>
        /// Prekresli zvyrazneni aktualni polozky - pro stav, ktery se meni bez pohybu kurzoru.
        /// </summary>
        public void ReassertHighlight()
        {
            // Several calls before the next Update collapse into a single redraw.
            _reassertHighlightQueued = true;
        }

        /// <summary>
        /// Redraws the current entry as lit once per queued request; no selection means nothing
        /// happens.
        /// </summary>
        private void TickHighlightReassert()
        {
            if (!_reassertHighlightQueued)
                return;
            _reassertHighlightQueued = false;

            if (entries == null || _currentIndex < 0 || _currentIndex >= entries.Length)
                return;
            entries[_currentIndex].ApplyHighlight(true);
        }

        /// <summary>
        /// By default no sound, so code-driven placement stays silent.
        /// </summary>
        public void SetIndexTo(Button button, bool allowSound = false)
        {
            SetIndexTo((Selectable)button, allowSound);
        }

        /// <summary>
        /// Kurzor na polozku podle ovladace (tlacitko, posuvnik ci vyberovy seznam).
        /// Neznamy nebo nepouzitelny ovladac nic nezmeni.
        /// </summary>
        public void SetIndexTo(Selectable control, bool allowSound = false)
        {
            if (entries == null || control == null)
                return;
            for (int i = 0; i < entries.Length; i++)
            {
                if (entries[i] != null && entries[i].Control == control && IsUsable(i))
                {
                    SetIndex(i, allowSound);
                    return;
                }
            }
        }

        /// <summary>
        /// Stores extra highlight targets for a button and applies them to its entry; the stored
        /// copy lets rebuilds keep them.
        /// </summary>
        public void SetEntryHighlightExtras(Button button, TMP_Text[] labels, Graphic[] graphics)
        {
            if (entries == null || button == null)
                return;
            // Stored even if no entry holds the button yet, so a later build picks it up.
            _rememberedExtras[button] = (labels, graphics);
            for (int i = 0; i < entries.Length; i++)
            {
                if (entries[i] == null || entries[i].button != button)
                    continue;
                entries[i].SetExtras(labels, graphics);

                // A Selectable among the graphics loses its own transition so it does not fight
                // the cursor's colors.
                if (graphics != null)
                {
                    foreach (Graphic g in graphics)
                    {
                        if (g == null)
                            continue;
                        Selectable s = g.GetComponent<Selectable>();
                        if (s != null)
                            s.transition = Selectable.Transition.None;
                    }
                }

                // Only the first matching entry is updated; if it is current it is redrawn at
                // once.
                if (i == _currentIndex)
                    entries[i].ApplyHighlight(true);
                return;
            }
        }

        private readonly List<Selectable> _resyncBuffer = new List<Selectable>();
        private readonly Dictionary<Button, (TMP_Text[], Graphic[])> _rememberedExtras =
            new Dictionary<Button, (TMP_Text[], Graphic[])>();

        /// <summary>
        /// Confirm presses the current button, or starts editing the current input field; sliders
        /// and dropdowns ignore confirm.
        /// </summary>
        public void ActivateCurrent()
        {
            if (entries == null || _currentIndex < 0 || _currentIndex >= entries.Length)
                return;

            var entry = entries[_currentIndex];
            if (entry.slider != null || entry.dropdown != null)
                return;
            if (entry.inputField != null)
            {
                // When KeyBinds reports pad use this frame, the on-screen keyboard opens for the
                // field; otherwise the field takes focus for typing.
                if (KeyBinds.PadUsedThisFrame)
                    OnScreenKeyboard.Open(entry.inputField);
                else
                {
                    entry.inputField.Select();
                    entry.inputField.ActivateInputField();
                }
            }
            else
            {
                entry.button?.onClick.Invoke();
            }
        }

        /// <summary>
        /// Left or right on the current entry: moves within the row in grid mode, else steps a
        /// slider, cycles a dropdown, calls onStep or clicks the button.
        /// </summary>
        private void AdjustCurrent(int direction)
        {
            if (entries == null || _currentIndex < 0 || _currentIndex >= entries.Length)
                return;

            // In grid mode a row with more than one entry takes left and right for movement, so
            // values in such rows cannot be changed with arrows.
            if (gridNavigation && RowOf(_currentIndex).Count > 1)
            {
                MoveWithinRow(direction);
                return;
            }

            var entry = entries[_currentIndex];
            if (entry.slider != null)
            {
                float range = entry.slider.maxValue - entry.slider.minValue;
                // Example: range 0..1, sliderStep 0.05, value 0.98, right gives 1.03, clamped to
                // 1. The 0.0001 floor keeps a zero range from giving a zero step.
                float step = entry.slider.wholeNumbers
                    ? 1f
                    : Mathf.Max(0.0001f, range * sliderStep);
                entry.slider.value = Mathf.Clamp(entry.slider.value + step * direction,
                    entry.slider.minValue, entry.slider.maxValue);
                PlayMoveSound();
            }
            else if (entry.dropdown != null && entry.dropdown.options.Count > 0)
            {
                int count = entry.dropdown.options.Count;
                // Dropdown values wrap: 3 options, value 0 and left give 2.
                entry.dropdown.value = ((entry.dropdown.value + direction) % count + count) % count;
                PlayMoveSound();
            }
            else if (direction != 0 && entry.onStep != null)
            {
                // The sound only plays when onStep reports that something changed.
                if (entry.onStep(direction))
                    PlayMoveSound();
            }
            else if (direction != 0 && entry.arrowsActivate)
            {
                // Only reached when the entry has no slider, dropdown or onStep.
                entry.button?.onClick.Invoke();
            }
        }

        /// <summary>
        /// Switch all entries at once - used when rebuilding page.
        /// </summary>
        public void SetEntries(MenuEntry[] newEntries)
        {
            // Old entries are unlit before the swap so nothing stays highlighted from the previous
            // page.
            if (entries != null)
                foreach (var e in entries) e.ApplyHighlight(false);
            entries = newEntries;
            _currentIndex = -1;
            _lastUsable = null;
            // Hover targets get their new indices before the selection is restored.
            EnsureVisualOwnership();
            if (entries != null)
                foreach (var e in entries) e.ApplyHighlight(false);

            // Restores by the remembered control, so a page rebuilt with the same button keeps the
            // cursor on it.
            RestoreRememberedSelection();
        }

        /// <summary>
        /// Turns off each button's and input field's own transition, since the entry draws its look
        /// itself, and gives each a hover target pointing back at this controller with its current
        /// index.
        /// </summary>
        private void EnsureVisualOwnership()
        {
            if (entries == null)
                return;

            for (int i = 0; i < entries.Length; i++)
            {
                Selectable visual = entries[i].Visual;
                if (visual == null)
                    continue;

                visual.transition = Selectable.Transition.None;

                MenuCursorHoverTarget hoverTarget = visual.GetComponent<MenuCursorHoverTarget>();
                if (hoverTarget == null)
                    hoverTarget = visual.gameObject.AddComponent<MenuCursorHoverTarget>();

                hoverTarget.controller = this;
                // Indices change on every SetEntries, so this is reassigned each time.
                hoverTarget.index = i;
            }
        }

        /// <summary>
        /// Reuses a controller anywhere under root, inactive ones included, or adds one with grid
        /// navigation and label pulsing on; then rebuilds it from root on every call.
        /// </summary>
        public static MenuCursorController EnsureFor(GameObject root)
        {
            if (root == null)
                return null;

            MenuCursorController controller = root.GetComponentInChildren<MenuCursorController>(true);
            if (controller == null)
            {
                controller = root.AddComponent<MenuCursorController>();
                controller.gridNavigation = true;
                controller.pulseLabelHighlight = true;
            }

            controller.BuildFromContainers(root.transform);
            return controller;
        }

        /// <summary>
        /// Null when nothing is selected or the current entry is not a button.
        /// </summary>
        public Button CurrentButton
        {
            get
            {
                if (entries == null || _currentIndex < 0 || _currentIndex >= entries.Length)
                    return null;
                return entries[_currentIndex].button;
            }
        }

        /// <summary>
        /// Control the menu cursor is on (button, slider, dropdown or input field).
        /// </summary>
        public Selectable CurrentControl
        {
            get
            {
                if (entries == null || _currentIndex < 0 || _currentIndex >= entries.Length)
                    return null;
                return entries[_currentIndex].Control;
            }
        }
    }
}
