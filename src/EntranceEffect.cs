using System.Collections;
using UnityEngine;

/// <summary>
/// Prilet objektu z jedne strany na jeho klidove misto a odlet zpet.
/// The rest position is where the object stands when the effect is first used; PlayIn switches
/// the object on, PlayOut leaves it off and SnapToRest brings it back. Runs on unscaled time, so it
/// plays during a pause too.
/// </summary>
public class EntranceEffect : MonoBehaviour
{
    public enum SlideFrom
    {
        Left,
        Right,
        Top,
        Bottom,
    }

    [SerializeField] private SlideFrom direction = SlideFrom.Left;
    [SerializeField] private float distance = 900f;
    [SerializeField] private float duration = 0.45f;

    private Vector3 _rest;
    private bool _restCaptured;

    public SlideFrom Direction => direction;
    public float Distance => distance;
    public float Duration => duration;

    /// <summary>How far the object stands from its rest position, in its parent's space.</summary>
    public Vector3 OffsetFromRest => _restCaptured ? Position - _rest : Vector3.zero;

    private Vector3 Position
    {
        get => transform is RectTransform rt ? rt.anchoredPosition3D : transform.localPosition;
        set
        {
            if (transform is RectTransform rt) rt.anchoredPosition3D = value;
            else transform.localPosition = value;
        }
    }

    private Vector3 EntryStart
    {
        get
        {
            switch (direction)
            {
                case SlideFrom.Left: return _rest + new Vector3(-distance, 0f, 0f);
                case SlideFrom.Right: return _rest + new Vector3(distance, 0f, 0f);
                case SlideFrom.Top: return _rest + new Vector3(0f, distance, 0f);
                default: return _rest + new Vector3(0f, -distance, 0f);
            }
        }
    }

    private void Awake()
    {
        CaptureRest();
    }

    private void CaptureRest()
    {
        if (_restCaptured) return;
        _rest = Position;
        _restCaptured = true;
    }

    public void Configure(SlideFrom from, float distance, float duration)
    {
        direction = from;
        this.distance = distance;
        this.duration = duration;
    }

    public void SnapToEntryStart()
    {
        CaptureRest();
        Position = EntryStart;
    }

    public void SnapToRest()
    {
        CaptureRest();
        Position = _rest;
        gameObject.SetActive(true);
    }

    /// <summary>Slides in from where the object stands now (ease-out); speed 2 takes half the time.</summary>
    public IEnumerator PlayIn(float speed = 1f)
    {
        CaptureRest();
        gameObject.SetActive(true);
        yield return Slide(_rest, speed, true);
    }

    /// <summary>Slides out to the entry side (ease-in) and switches the object off.</summary>
    public IEnumerator PlayOut(float speed = 1f)
    {
        CaptureRest();
        yield return Slide(EntryStart, speed, false);
        gameObject.SetActive(false);
    }

    private IEnumerator Slide(Vector3 to, float speed, bool easeOut)
    {
        Vector3 from = Position;
        float time = duration / Mathf.Max(0.01f, speed);
        float elapsed = 0f;
        while (elapsed < time)
        {
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / time);
            float eased = easeOut ? 1f - (1f - t) * (1f - t) * (1f - t) : t * t;
            Position = Vector3.LerpUnclamped(from, to, eased);
            yield return null;
        }
        Position = to;
    }
}
