/*
 * A two-button dialog built on SystemDialogPopup that reports true or false through one callback.
 * The yes and no handlers send their answer and then close the dialog. Close sends its confirmed
 * argument when no button press came first.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace MelvaRex.UI.Dialog
{
    public class SystemDialogYesNoPopup : SystemDialogPopup
    {
        [SerializeField] protected TextMeshProUGUI buttonNoText;
        [SerializeField] protected Button buttonNo;

        protected Action<bool> closedCallback;
        private bool _alreadyNotifiedClosed;

        public void UpdateUI(string message = null, string buttonYesText = null, string buttonNoText = null,
            Action<bool> closed = null, bool disableYesButton = false, bool showCloseButton = false,
            string title = null)
        {
            base.UpdateUI(message, buttonYesText, null, false, showCloseButton, title);

            // disableYesButton hides the yes button entirely rather than only making it
            // non-interactable.
            if (disableYesButton)
            {
                button.gameObject.SetActive(false);
            }

            // A null text leaves the label's current text in place.
            if (buttonNoText != null)
            {
                this.buttonNoText.text = buttonNoText;
            }

            // closedCallback holds the callback and gets the result exactly once per instance, guarded by
            // _alreadyNotifiedClosed.
            closedCallback = closed;

            // Without a callback, no click listeners are attached here.
            if (closed != null)
            {
                button.onClick.AddListener(HandleYesButton);
                buttonNo.onClick.AddListener(HandleNoButton);
            }
        }

        private void HandleYesButton()
        {
            _alreadyNotifiedClosed = true;
            closedCallback?.Invoke(true);
            CloseDialog();
        }

        private void HandleNoButton()
        {
            _alreadyNotifiedClosed = true;
            closedCallback?.Invoke(false);
            CloseDialog();
        }

        public override void Close(bool confirmed, Action completed)
        {
            // The flag set by the button handlers prevents a second report if Close runs after a
            // button press.
            if (!_alreadyNotifiedClosed)
            {
                _alreadyNotifiedClosed = true;
                closedCallback?.Invoke(confirmed);
            }

            base.Close(confirmed, completed);
        }
    }
}
