/*
 * Contract for a dialog that shows with a confirm callback, closes with a completion callback, and
 * reports its closed state and cancelability.
 */
namespace MelvaRex.UI.Dialog
{
    using System;
    using UnityEngine;

    public interface DialogInterface
    {       
        DialogType Type { get; }
        MonoBehaviour GetMonoBehaviour();
        bool IsSmallDialog();

        void Show(Action<bool> confirmed);
        void Close(bool confirmed, Action completed);
        bool IsClosed();
        bool CanCancel();
    }
}
