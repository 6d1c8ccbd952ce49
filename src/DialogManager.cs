/*
 * Keeps an ordered list of open dialogs, with the last one on top, and is where dialogs are
 * created from prefabs, shown and closed. The Show helpers instantiate a popup prefab, fill in
 * localized default button labels and pass the popup to ShowDialog. ShowDialog parents it under
 * this object, wires click sounds, the cursor and canvas order, and pushes it on the list.
 * CloseDialog removes a dialog from the list at once but destroys its object only after its close
 * animation reports completion. Update watches each frame for a left click outside a cancelable
 * top dialog and closes that dialog.
 */
using System;
using System.Collections.Generic;
using MelvaRex;
using MelvaRex.Controls;
using MelvaRex.Screen;
using MelvaRex.UI;
using MelvaRex.UI.Dialog;
using MelvaRex.Utils;
using MelvaRex.Utils.Debug;
using MelvaRex.Utils.TimeUtil;
using UnityEngine;
using UnityEngine.InputSystem;
using TMPro;
using UnityEngine.UI;

public class DialogManager : Singleton<DialogManager>
{
	private bool httpErrorDialogShowing;
	private bool websocketErrorDialogShowing;
	
	protected override void Awake()
	{
		base.Awake();
	}

	public DialogInterface ShowSystemDialog(string message, string buttonText = null, Action completed = null, bool errorInfo = false)
	{
		SystemDialogPopup systemDialogPopup = GameObject.Instantiate(ResourcesManager.Instance.GetPrefab<SystemDialogPopup>());
		if (buttonText == null)
			buttonText = LocalizationManager.Instance.Get("dialog.button.ok");
		// The popup only hooks its button to close itself when completed is non-null.
		systemDialogPopup.UpdateUI(message, buttonText, completed, errorInfo);
		ShowDialog(systemDialogPopup);
		
		
		return systemDialogPopup;
	}

	public DialogInterface ShowSystemYesNoDialog(string message, string buttonYesText = null, string buttonNoText = null, Action<bool> completed = null, bool disableYesButton = false, bool showCloseButton = false, string title = null)
	{
		SystemDialogYesNoPopup systemDialogYesNoPopup = GameObject.Instantiate(ResourcesManager.Instance.GetPrefab<SystemDialogYesNoPopup>());
		if (buttonYesText == null)
			buttonYesText = LocalizationManager.Instance.Get("dialog.button.yes");
		if (buttonNoText == null)
			buttonNoText = LocalizationManager.Instance.Get("dialog.button.no");
		systemDialogYesNoPopup.UpdateUI(message, buttonYesText, buttonNoText, completed, disableYesButton, showCloseButton, title);
		ShowDialog(systemDialogYesNoPopup);
		return systemDialogYesNoPopup;
	}

	public DialogInterface ShowSystemYesNoCancelDialog(string message, string buttonYesText = null, string buttonNoText = null, string buttonCancelText = null, Action<SystemDialogYesNoCancelPopup.Result> completed = null, string title = null)
	{
		SystemDialogYesNoCancelPopup systemDialogYesNoCancelPopup = GameObject.Instantiate(ResourcesManager.Instance.GetPrefab<SystemDialogYesNoCancelPopup>());
		if (buttonYesText == null)
			buttonYesText = LocalizationManager.Instance.Get("dialog.button.yes");
		if (buttonNoText == null)
			buttonNoText = LocalizationManager.Instance.Get("dialog.button.no");
		if (buttonCancelText == null)
			buttonCancelText = LocalizationManager.Instance.Get("dialog.button.cancel");
		systemDialogYesNoCancelPopup.UpdateUI(message, buttonYesText, buttonNoText, buttonCancelText, completed, title);
		ShowDialog(systemDialogYesNoCancelPopup);
		return systemDialogYesNoCancelPopup;
	}
	

	public DialogInterface ShowDemoEndDialog(Action completed = null)
	{
		DemoEndPopup systemDemoEndPopup = GameObject.Instantiate(ResourcesManager.Instance.GetPrefab<DemoEndPopup>());
		systemDemoEndPopup.UpdateUI(completed);
		ShowDialog(systemDemoEndPopup);
		return systemDemoEndPopup;
	}

	public DialogInterface ShowDemoStartDialog(Action completed = null)
	{
		DemoStartPopup systemDemoStartPopup = GameObject.Instantiate(ResourcesManager.Instance.GetPrefab<DemoStartPopup>());
		systemDemoStartPopup.UpdateUI(completed);
		ShowDialog(systemDemoStartPopup);
		return systemDemoStartPopup;
	}

	/// <summary>
	/// Returns a copy of the list, so callers can close dialogs while looping over the result.
	/// </summary>
	private DialogInterface[] ActiveDialogs()
	{
		return stack.ToArray();
	}

	

	/// <summary>
	/// True only when at least one dialog is open and at least one open dialog is not small.
	/// </summary>
	public bool IsDialogNotSwitchable()
	{
		if (IsAnyDialogActive() && !IsOnlySmallDialogActive())
			return true;
		return false;
	}

	/// <summary>
	/// An empty list counts as only small dialogs, so this returns true.
	/// </summary>
	public bool IsOnlySmallDialogActive()
	{
		foreach (DialogInterface dialog in ActiveDialogs() )
		{
			if (!dialog.IsSmallDialog())
				return false;
		}
		return true;
	}

	/// <summary>True when any dialog is open or any ModalWhileActive is active.</summary>
	public static bool ModalDialogOpen
	{
		get
		{
			// Falls back to ModalWhileActive when there is no manager or it has no open dialog.
			DialogManager instance = Instance;
			if (instance != null && instance.IsAnyDialogActive())
				return true;
			return ModalWhileActive.AnyActive;
		}
	}

	public bool IsAnyDialogActive()
	{
		DialogInterface[] dialogs = ActiveDialogs();
		return dialogs != null && dialogs.Length > 0;
	}

	public DialogInterface GetCurrentDialog()
	{
		DialogInterface[] dialogs = ActiveDialogs();
		if (dialogs != null && dialogs.Length > 0)
			return dialogs[dialogs.Length - 1] ;
		return null;
	}

	public void CloseAllScreenDialogs()
	{
		// Using DialogInterface as T matches every dialog, so only the SCREEN type check filters.
		CloseScreenDialogs<DialogInterface>();
	}

	public void CloseScreenDialogs<T>() where T : DialogInterface
	{
		// Loops over a snapshot because CloseDialog removes entries from the list.
		foreach (DialogInterface dialog in ActiveDialogs())
		{
			if (dialog is T)
			{
				if (dialog.Type == DialogType.SCREEN)
				{
					DebugGameUtils.LogDialog("Closing dialog " + dialog.GetMonoBehaviour().gameObject + " ...");
					CloseDialog(dialog);
				}
				else
				{
					DebugGameUtils.LogDialog("NOT closing dialog " + dialog.GetMonoBehaviour().gameObject + " because of type " + dialog.Type + " ...");
				}
			}
		}
	}

	
	
	
	public void ShowDialog(DialogInterface dialog, Action<bool> completed = null)
	{
		DebugGameUtils.LogDialog("ShowDialog " + dialog);
		MonoBehaviour mono = dialog.GetMonoBehaviour();
		// Appends the dialog's index in the list to the object name; for example, the third open
		// dialog gets "[2]".
		mono.gameObject.name += "["+stack.Count+"]";
		mono.gameObject.SetActive(true);
		mono.gameObject.transform.SetParent(this.transform);
		// As the last sibling under this parent, the new dialog draws above earlier ones.
		mono.transform.SetAsLastSibling();
		stack.Add(dialog);

		// Play UI click SFX for all dialog buttons
		Button[] buttons = mono.GetComponentsInChildren<Button>(true);
		foreach (var button in buttons)
		{
			// The marker stops a button that is already wired from getting a second click
			// listener.
			if (button.GetComponent<ButtonSfxWiredMarker>() == null)
			{
				button.gameObject.AddComponent<ButtonSfxWiredMarker>();
				button.onClick.AddListener(() =>
				{
					if (UiSfx.Instance != null)
						UiSfx.Instance.PlayClick();
				});
			}
		}

		// Dialogs spawn at runtime, so the shared cursor is adopted here.
		EnsureDialogCursor(mono);

		// Any Canvas that opts into the pixel-perfect UI camera gets adopted here.
		var dialogCanvas = mono.GetComponentInChildren<Canvas>();
		MelvaRex.ScreenEffects.UiPixelCamera.Adopt(dialogCanvas);

		// Overlay canvases keep their order. Other canvases get 100 for the first dialog and one
		// more for each later one. The counter does not fall when a dialog closes: if A gets 100
		// and B gets 101, then B closes and C opens, C gets 102.
		if (dialogCanvas != null && dialogCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
		{
			if (stack.Count == 1) // first dialog
				sortingOrder = 100;
			else
				sortingOrder++;

			dialogCanvas.sortingOrder = sortingOrder;
		}

		// Some dialogs have show/hide animations, some not. So we need to call Show after Init.
		dialog.Show(completed);
	}

	private static void EnsureDialogCursor(MonoBehaviour mono)
	{
		if (mono == null)
			return;
		MenuCursorController.EnsureFor(mono.gameObject);
	}

	private void Update()
	{
		TickClickOutsideToCancel();
	}

	/// <summary>
	/// Clicking outside the top dialog's panel closes dialogs declared
	/// <see cref="DialogInterface.CanCancel"/>.
	/// </summary>
	private void TickClickOutsideToCancel()
	{
		// Reads only the mouse for the modal input context, and only on the frame its left button
		// goes down.
		Mouse mouse = KeyBinds.MouseFor(KeyBinds.InputContext.Modal);
		if (mouse == null || !mouse.leftButton.wasPressedThisFrame)
			return;

		CancelIfClickedOutside(mouse.position.ReadValue());
	}

	public bool CancelIfClickedOutside(Vector2 screenPosition)
	{
		var top = GetCurrentDialog();
		// Only the top dialog is checked, and only when it allows cancelling.
		if (top == null || !top.CanCancel())
			return false;

		var mono = top.GetMonoBehaviour();
		if (mono == null)
			return false;

		// Ignore clicks while the dialog animation is playing.
		var animator = mono.GetComponent<DialogFlyAnimator>();
		if (animator != null && animator.IsAnimating)
			return false;

		// When the fly animator has a Panel, that panel is the area that counts as inside;
		// otherwise the whole dialog hierarchy counts.
		Transform hitRoot = animator != null && animator.Panel != null
			? animator.Panel
			: mono.transform;

		var es = UnityEngine.EventSystems.EventSystem.current;
		if (es == null)
			return false;

		var pointerData = new UnityEngine.EventSystems.PointerEventData(es)
		{
			position = screenPosition,
		};
		var results = new List<UnityEngine.EventSystems.RaycastResult>();
		es.RaycastAll(pointerData, results);
		// Only the topmost raycast hit is checked, and a click that hits nothing counts as
		// outside.
		if (results.Count > 0 && results[0].gameObject != null
			&& results[0].gameObject.transform.IsChildOf(hitRoot))
		{
			return false;
		}

		if (UiSfx.Instance != null)
			UiSfx.Instance.PlayClick();
		// Closes the dialog with confirmed left false.
		CloseDialog(top);
		return true;
	}

	public void CloseDialog(DialogInterface dialog, bool confirmed = false, Action completed = null)
	{
		// A dialog that is not in the list, such as one already closed, is ignored.
		if (stack.Contains(dialog))
		{
			// The dialog leaves the list before Close runs, so GetCurrentDialog and the
			// outside-click check no longer see it during its close animation.
			stack.Remove(dialog);
				DebugGameUtils.LogDialog("CloseDialog " + dialog);
			dialog.Close(confirmed, () =>
			{
				GameObject.Destroy(dialog.GetMonoBehaviour().gameObject);
				// If the caller asked for a callback, fire it AFTER the
				// manager has destroyed the dialog.
				if (completed != null)
					completed();
			});
		}
	}

	/// <summary>
	/// Dialogs in the order they were shown; index Count-1 is the top.
	/// </summary>
	private List<DialogInterface> stack = new List<DialogInterface>();
	private int sortingOrder = 100;
}

/// <summary>
/// A bare dialog whose close button handler removes it through the manager, like any other dialog.
/// </summary>
public class PopupNotImplementedFeature : BaseDialog, DialogInterface
{
   
	public void HandleCloseButton()
	{
		CloseDialog();
	}

	private void CloseDialog()
	{
		Singleton<DialogManager>.Instance.CloseDialog(this);
	}


}
