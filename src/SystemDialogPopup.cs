/*
 * A single-button system dialog. UpdateUI fills in the title, message, button label, optional
 * close button and error timestamp, and stores a callback. Close runs that callback after the base
 * close finishes and before the manager destroys the object. A null text argument keeps whatever
 * text the prefab holds.
 */
using System;
using MelvaRex.UI.Dialog;
using MelvaRex.Utils;
using MelvaRex.Utils.TimeUtil;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SystemDialogPopup : BaseDialog, DialogInterface
{
	[SerializeField] protected TextMeshProUGUI messageText;
	[SerializeField] protected TextMeshProUGUI buttonText;
	[SerializeField] protected Button button;
	[SerializeField] protected GameObject errorInfo;
	[SerializeField] protected TextMeshProUGUI errorInfoSID;
	[SerializeField] protected TextMeshProUGUI errorInfoTimeStamp;
	[SerializeField] protected TextMeshProUGUI titleText;

	private Action closed; // dont close automatic, may create recursive dialog problems

	public void Awake()
	{
		// The SYSTEM type, set in Awake, keeps these dialogs open when the manager's bulk close
		// runs, since that close only closes SCREEN dialogs.
		Type = DialogType.SYSTEM;

		// Optional title: either the field is assigned, or the prefab has a
		// TextMeshProUGUI at "Panel/TitleText". Otherwise titleText stays null.
		if (titleText == null)
		{
			var titleTransform = transform.Find("Panel/TitleText");
			if (titleTransform != null)
				titleText = titleTransform.GetComponent<TextMeshProUGUI>();
		}
	}

	protected void ApplyTitle(string title)
	{
		if (titleText == null)
			return;

		// Empty/null -> hide.
		bool hasTitle = !string.IsNullOrWhiteSpace(title);
		// A null or whitespace-only title hides the label and leaves its earlier text in place.
		if (hasTitle)
			titleText.text = title;
		titleText.gameObject.SetActive(hasTitle);
	}

	public void UpdateUI(string message = null, string buttonText = null, Action closed = null, bool showErrorInfo = false, bool showCloseButton = false, string title = null)
	{
		ApplyTitle(title);

		if (message != null)
			messageText.text = message;

		if (buttonText != null)
			this.buttonText.text = buttonText;

		// closeButton is inherited from the base class; when it is unset, showCloseButton is
		// ignored.
		if (closeButton != null)
			closeButton.gameObject.SetActive(showCloseButton);

		if (showErrorInfo)
		{
			// Stamps the server time for the current moment after a white "TIME:" label.
			errorInfoTimeStamp.text = "<color #fff>TIME:</color> " + TimeManager.Instance.GetServerTime(System.DateTime.Now).ToString();
			errorInfo.SetActive(true);
		}

		this.closed = closed;
		// Without a callback, this method adds no listener, so the button does not close the
		// dialog through HandleButton.
		if (closed != null)
			button.onClick.AddListener(HandleButton);
	}

	public void HandleCloseButton()
	{
		CloseDialog();
	}

	public void HandleButton()
	{
		CloseDialog();
	}

	protected void CloseDialog()
	{
		Singleton<DialogManager>.Instance.CloseDialog(this);
	}

	public override void Close(bool confirmed, Action completed)
	{
		// The order is: the base close finishes, then the stored callback runs, then completed
		// runs, which in DialogManager destroys the object.
		base.Close(confirmed, () =>
		{
			if (closed != null)
				closed();
			completed();
		});
	}
}
