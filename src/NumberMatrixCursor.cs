/*
 * Moves a highlight onto a target RectTransform and follows it every frame, while pulsing the
 * image's alpha on a sine wave driven by GameClock.Time. Tinting changes only RGB, so the pulse
 * keeps control of alpha.
 */
using UnityEngine;
using UnityEngine.UI;

public class NumberMatrixCursor : MonoBehaviour
{
    [Header("UI")]
    [SerializeField]
    private RectTransform cursorRect;

    [SerializeField]
    private Image cursorImage;

    [Header("Pulse")]
    [SerializeField]
    private bool pulse = true;

    [SerializeField]
    private float pulseSpeed = 5f;

    [SerializeField]
    private float minimumAlpha = 0.25f;

    [SerializeField]
    private float maximumAlpha = 1f;

    private RectTransform target;

    private void Awake()
    {
        // Missing references fall back to this object's own RectTransform and Image.
        if (cursorRect == null)
        {
            cursorRect = transform as RectTransform;
        }

        if (cursorImage == null)
        {
            cursorImage = GetComponent<Image>();
        }
    }

    private void Update()
    {
        if (target != null && cursorRect != null)
        {
            // The cursor follows every frame so it keeps up when the target moves or the layout
            // changes.
            cursorRect.position = target.position;
        }

        if (!pulse || cursorImage == null)
        {
            return;
        }

        // Maps sine from -1..1 to 0..1, so a sine of 0 gives t 0.5 and, with the default limits,
        // alpha 0.625.
        var t = (Mathf.Sin(GameClock.Time * pulseSpeed) + 1f) * 0.5f;
        var color = cursorImage.color;
        color.a = Mathf.Lerp(minimumAlpha, maximumAlpha, t);
        cursorImage.color = color;
    }

    public void SetTarget(RectTransform newTarget)
    {
        target = newTarget;
        // Snapping at once avoids a frame of lag, and a null target stops the following but leaves
        // the cursor where it is.
        if (target != null && cursorRect != null)
        {
            cursorRect.position = target.position;
        }
    }

    public void SetTintColor(Color color)
    {
        if (cursorImage == null)
        {
            return;
        }

        // The current alpha is kept so the pulse is not reset.
        var tinted = cursorImage.color;
        tinted.r = color.r;
        tinted.g = color.g;
        tinted.b = color.b;
        cursorImage.color = tinted;
    }

    public void SetVisible(bool visible)
    {
        if (cursorImage != null)
        {
            // This only hides the image; Update still follows the target.
            cursorImage.enabled = visible;
        }
    }
}
