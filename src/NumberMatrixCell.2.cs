/*
 * Grid cell that works either as a clickable button reporting its own row and column, or as a
 * label that cannot be clicked. It shows an optional integer and tints its background image by
 * selection state, or grey when disabled. Button and cursor anchor fall back to this object's own
 * components when they are not assigned, and every setter quietly does nothing if its reference is
 * missing.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class NumberMatrixCell : MonoBehaviour
{
    [Header("References")]
    [SerializeField]
    private Image buttonImage;

    [SerializeField]
    private TextMeshProUGUI valueText;

    [SerializeField]
    private Button button;

    [SerializeField]
    private RectTransform cursorAnchor;

    [Header("Colors")]
    [SerializeField]
    private Color emptyColor = new Color(0.08f, 0.10f, 0.16f, 1f);

    [SerializeField]
    private Color normalColor = new Color(0.10f, 0.14f, 0.24f, 1f);

    [SerializeField]
    private Color correctionColor = new Color(0.24f, 0.16f, 0.08f, 1f);

    [SerializeField]
    private Color selectedColor = new Color(0.12f, 0.20f, 0.32f, 1f);

    [SerializeField]
    private Color disabledColor = new Color(0.20f, 0.20f, 0.20f, 1f);

    public int Row { get; private set; }
    public int Column { get; private set; }
    /// <summary>
    /// Uses the serialized button if set, otherwise a Button on this GameObject; the result may
    /// still be null.
    /// </summary>
    public Button Button => button != null ? button : GetComponent<Button>();
    /// <summary>
    /// The cast assumes this object's transform is a RectTransform, as it is for UI elements under
    /// a Canvas.
    /// </summary>
    public RectTransform CursorAnchor => cursorAnchor != null ? cursorAnchor : (RectTransform)transform;

    public void ConfigureAsButton(int row, int column, Action<int, int> onClick)
    {
        Row = row;
        Column = column;
        // Row and Column are stored even if no button exists and the method returns early.
        var resolvedButton = Button;
        if (resolvedButton == null)
        {
            return;
        }

        // Clearing old listeners first means that configuring a cell again still makes one click
        // call only the newest callback, once.
        resolvedButton.onClick.RemoveAllListeners();
        // The lambda captures row and column, and a null onClick turns clicks into no-ops.
        resolvedButton.onClick.AddListener(() => onClick?.Invoke(row, column));
        SetClickable(true);
    }

    public void ConfigureAsLabel()
    {
        SetValue(null);
        SetClickable(false);
    }

    public void SetValue(int? value)
    {
        if (valueText != null)
        {
            // A value of 7 shows "7", while null clears the text.
            valueText.text = value.HasValue ? value.Value.ToString() : string.Empty;
        }
    }

    public void SetStyle(CellSelectionState state)
    {
        if (buttonImage != null)
        {
            // Any state not listed here falls through to normalColor.
            buttonImage.color = state switch
            {
                CellSelectionState.Empty => emptyColor,
                CellSelectionState.Selected => selectedColor,
                CellSelectionState.Correction => correctionColor,
                _ => normalColor
            };
        }
    }

    public void SetClickable(bool clickable)
    {
        var resolvedButton = Button;
        if (resolvedButton != null)
        {
            resolvedButton.interactable = clickable;
        }
    }

    public void SetDisabled(bool disabled)
    {
        // Passing false leaves the grey tint in place, so call SetStyle to restore the state
        // color.
        if (buttonImage != null && disabled)
        {
            buttonImage.color = disabledColor;
        }

        var resolvedButton = Button;
        if (resolvedButton != null)
        {
            resolvedButton.interactable = !disabled;
        }
    }
}
