/*
 * Adds a third button to the yes/no dialog and reports the choice as a Result through one
 * callback. Each button handler marks the result as sent, invokes the callback and then closes the
 * dialog. A close started any other way reports Cancel.
 */
using MelvaRex.UI.Dialog;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MelvaRex.UI.Dialog
{
    public class SystemDialogYesNoCancelPopup : SystemDialogYesNoPopup
    {
        public enum Result
        {
            Yes,
            No,
            Cancel
        }

        [SerializeField] protected TextMeshProUGUI buttonCancelText;
        [SerializeField] protected Button buttonCancel;

        private Action<Result> closed;
        private bool _alreadyNotifiedClosed;

        public void UpdateUI(string message = null, string buttonYesText = null, string buttonNoText = null,
            string buttonCancelText = null, Action<Result> closed = null, string title = null)
        {
            // Passing no callback to the base keeps the base's own listeners and result reporting
            // inactive, so only this class reports a result.
            base.UpdateUI(message, buttonYesText, buttonNoText, null, false, false, title);

            if (buttonCancelText != null)
            {
                this.buttonCancelText.text = buttonCancelText;
            }

            this.closed = closed;

            // Listeners are added only when a callback is supplied.
            if (closed != null)
            {
                button.onClick.AddListener(HandleYesButton);
                buttonNo.onClick.AddListener(HandleNoButton);
                buttonCancel.onClick.AddListener(HandleCancelButton);
            }
        }

        private void HandleYesButton()
        {
            _alreadyNotifiedClosed = true;
            closed?.Invoke(Result.Yes);
            CloseDialog();
        }

        private void HandleNoButton()
        {
            _alreadyNotifiedClosed = true;
            closed?.Invoke(Result.No);
            CloseDialog();
        }

        private void HandleCancelButton()
        {
            _alreadyNotifiedClosed = true;
            closed?.Invoke(Result.Cancel);
            CloseDialog();
        }

        public override void Close(bool confirmed, Action completed)
        {
            // Reports Cancel only if no button already reported, so the callback fires at most
            // once per instance.
            if (!_alreadyNotifiedClosed)
            {
                _alreadyNotifiedClosed = true;
                closed?.Invoke(Result.Cancel);
            }

            base.Close(confirmed, completed);
        }
    }
}
