/*
 * Runs a dialog's show and close lifecycle as a state machine (Closed, Showing, Shown, Closing)
 * that ignores calls made in the wrong state. Show stores the result callback, runs the OnShow
 * hook and starts a DialogFlyAnimator fly-in. Close locks the buttons, plays the fly-out, then
 * runs OnClose and the callbacks before returning to Closed. Subclasses customise the lifecycle
 * through OnShow and OnClose.
 */
using MelvaRex.Utils;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MelvaRex.UI.Dialog
{
    public abstract class BaseDialog : MonoBehaviour
    {
        [SerializeField] protected Button closeButton;
        public bool isSmallDialog = false;

        private System.Action<bool> completed;

        public delegate void OnCloseDelegate();

        public event OnCloseDelegate OnCloseEvent;

        public DialogType Type
        {
            get => type;
            set => type = value;
        }

        public DialogType type = DialogType.SCREEN;

        private State state = State.Closed;

        private DialogFlyAnimator _flyAnimator;

        private List<Button> disabledButtons = new List<Button>();

        public BaseDialog(DialogType type = DialogType.SCREEN)
        {
            this.type = type;
        }

        /// <summary>
        /// Returns the first MonoBehaviour found on this GameObject, or null once the IsDestroyed
        /// check reports the GameObject gone.
        /// </summary>
        public MonoBehaviour GetMonoBehaviour()
        {
            if (gameObject != null && !gameObject.IsDestroyed())
                return GetComponent<MonoBehaviour>();

            return null;
        }

        public void Show(System.Action<bool> completed)
        {
            // Only a Closed dialog can be shown; a Show while showing, shown or closing is dropped
            // and its callback is never stored.
            if (state != State.Closed)
            {
                return;
            }

            SetState(State.Showing);

            // Restores the buttons locked by the previous Close before the dialog becomes visible
            // again.
            this.EnablePreviouslyDisabledInteractiveButtons();
            this.completed = completed;

            this.OnShow();

            EnsureFlyAnimator().PlayIn();

            // Shown is set right after the fly-in starts, so Close may run while the panel is
            // still animating in.
            SetState(State.Shown);
        }

        public virtual void Close(bool confirmed, System.Action completed)
        {
            if (state != State.Shown)
            {
                return;
            }

            SetState(State.Closing);

            // Locks buttons first so they cannot be clicked during the fly-out.
            DisableInteractiveButtons();

            EnsureFlyAnimator().PlayOut(() =>
            {
                OnClose(() =>
                {
                    OnCloseEvent?.Invoke();

                    completed.Invoke();

                    this.completed?.Invoke(confirmed);

                    // Closed is set last, so IsClosed is still false inside OnCloseEvent and both
                    // callbacks, and a Show from within them is rejected.
                    SetState(State.Closed);
                });
            });
        }

        private DialogFlyAnimator EnsureFlyAnimator()
        {
            if (_flyAnimator == null)
            {
                _flyAnimator = GetComponent<DialogFlyAnimator>();
                if (_flyAnimator == null)
                {
                    _flyAnimator = gameObject.AddComponent<DialogFlyAnimator>();
                }
            }
            return _flyAnimator;
        }

        public bool IsSmallDialog()
        {
            return isSmallDialog;
        }

        public bool IsClosed()
        {
            return state == State.Closed;
        }

        protected virtual void OnShow()
        {
        }

        protected virtual void OnClose(System.Action completed)
        {
            completed.Invoke();
        }

        public bool CanCancel()
        {
            return true;
        }

        private void SetState(State state)
        {
            this.state = state;
        }

        private void DisableInteractiveButtons()
        {
            // GetComponentsInChildren also returns buttons on this object, so those appear twice;
            // the interactable check records each button once, because the first pass has already
            // turned it off. Buttons that were already non-interactable are not recorded and stay
            // off after the next Show.
            var allButtonsInChildren = GetComponents<Button>().ToList();
            allButtonsInChildren.AddRange(GetComponentsInChildren<Button>().ToList());

            foreach (var button in allButtonsInChildren)
            {
                if (button.interactable)
                {
                    button.interactable = false;
                    disabledButtons.Add(button);
                }
            }
        }

        private void EnablePreviouslyDisabledInteractiveButtons()
        {
            foreach (var button in disabledButtons)
            {
                if (
                    button != null &&
                    !button.IsDestroyed() &&
                    !button.gameObject.IsDestroyed()
                )
                {
                    try
                    {
                        button.interactable = true;
                    }
                    catch (System.Exception)
                    {
                        MelvaRex.Utils.Debug.DebugUtils.LogError("FUJ!");
                    }
                }
            }

            disabledButtons.Clear();
        }
    }
}
