using MelvaRex.UI.Dialog;
using UnityEngine;
using UnityEngine.UI;
using static Player.UiParts;

namespace Player
{
    public static partial class GameScene
    {
        /// <summary>The prefabs that the game loads by path through Resources.Load.</summary>
        private static void RegisterPrefabs()
        {
            // ResourcesManager.GetPrefab<T>() loads "Prefabs/" + the type's name.
            RegisterDialog(SystemDialog<SystemDialogPopup>());
            RegisterDialog(SystemDialog<SystemDialogYesNoPopup>());
            RegisterDialog(SystemDialog<SystemDialogYesNoCancelPopup>());
            RegisterDialog(DemoDialog<DemoStartPopup>());
            RegisterDialog(DemoDialog<DemoEndPopup>());
            RegisterDialog(SyncPopup());
            EngineHost.RegisterPrefab("Prefabs/NumberMatrixCellEditor", EditorCellPrefab());
            RegisterKeyboard("UI/VirtualKeyboard", "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789");
            RegisterKeyboard("UI/VirtualKeyboardNumeric", "0123456789");
        }

        static void RegisterDialog(Component prefab) => EngineHost.RegisterPrefab("Prefabs/" + prefab.GetType().Name, prefab.gameObject);

        /// <summary>A dialog's root over the whole screen, with its own canvas and a "Panel" in the middle (what flies in).</summary>
        static T DialogRoot<T>(out Transform panel) where T : Component
        {
            GameObject root = EngineHost.CreatePrefab(typeof(T).Name, typeof(RectTransform), typeof(Canvas));
            var rect = (RectTransform)root.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
            panel = Place<Image>("Panel", root.transform, 0f, 0f, 900f, 420f).transform;
            return root.AddComponent<T>();
        }

        /// <summary>
        /// SystemDialogPopup and its yes/no(/cancel) kinds: title and message over the buttons
        /// (button = OK or yes, buttonNo, buttonCancel), a close button in the corner.
        /// </summary>
        static T SystemDialog<T>() where T : SystemDialogPopup
        {
            T dialog = DialogRoot<T>(out Transform panel);
            bool yesNo = dialog is SystemDialogYesNoPopup;
            bool cancel = dialog is SystemDialogYesNoCancelPopup;
            Wire(dialog, "titleText", Text("TitleText", panel, 0f, 160f, null, 800f));
            Wire(dialog, "messageText", Text("messageText", panel, 0f, 40f, null, 800f, 160f));
            float[] columns = cancel ? new[] { -280f, 0f, 280f } : yesNo ? new[] { -200f, 200f } : new[] { 0f };
            Button button = Place<Button>("button", panel, columns[0], -140f, 240f);
            Wire(dialog, "button", button);
            Wire(dialog, "buttonText", LabelOf(button));
            if (yesNo)
            {
                Button no = Place<Button>("buttonNo", panel, columns[1], -140f, 240f);
                Wire(dialog, "buttonNo", no);
                Wire(dialog, "buttonNoText", LabelOf(no));
            }
            if (cancel)
            {
                Button buttonCancel = Place<Button>("buttonCancel", panel, columns[2], -140f, 240f);
                Wire(dialog, "buttonCancel", buttonCancel);
                Wire(dialog, "buttonCancelText", LabelOf(buttonCancel));
            }
            Button close = Place<Button>("closeButton", panel, 410f, 170f, 60f, 60f);
            LabelOf(close).text = "X";
            Wire(dialog, "closeButton", close);
            // The editor's wiring: the corner button closes, and so does OK of a dialog given no callback.
            EngineHost.AddPersistentListener(close.onClick, dialog.HandleCloseButton);
            if (!yesNo) EngineHost.AddPersistentListener(button.onClick, dialog.HandleButton);
            // The error details wait hidden under the buttons.
            Transform errorInfo = Place<RectTransform>("errorInfo", panel, 0f, -190f, 800f, 40f);
            Wire(dialog, "errorInfo", errorInfo.gameObject);
            Wire(dialog, "errorInfoSID", Text("errorInfoSID", errorInfo, -200f, 0f, null, 400f, 40f));
            Wire(dialog, "errorInfoTimeStamp", Text("errorInfoTimeStamp", errorInfo, 200f, 0f, null, 400f, 40f));
            errorInfo.gameObject.SetActive(false);
            return dialog;
        }

        /// <summary>DemoStartPopup / DemoEndPopup: the store button and Continue.</summary>
        static T DemoDialog<T>() where T : DemoEndPopup
        {
            T dialog = DialogRoot<T>(out Transform panel);
            string kind = dialog is DemoStartPopup ? "demo.start" : "demo.end";
            Text("TitleText", panel, 0f, 160f, kind + "_title", 800f);
            Text("MessageText", panel, 0f, 30f, kind + "_message", 800f, 160f);
            Wire(dialog, "steamButton", MenuButton("steamButton", panel, -200f, -140f, "demo.store", 300f));
            Wire(dialog, "continueButton", MenuButton("continueButton", panel, 200f, -140f, "menu.continue", 300f));
            return dialog;
        }

        /// <summary>SyncMenuPopup: the icon shown while the server synchronises.</summary>
        static SyncMenuPopup SyncPopup()
        {
            SyncMenuPopup popup = DialogRoot<SyncMenuPopup>(out Transform panel);
            Wire(popup, "icon", Place<Image>("icon", panel, 0f, 0f, 120f, 120f).gameObject);
            return popup;
        }
    }
}
