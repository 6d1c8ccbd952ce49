using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Plynule prelevá pozadi mezi soupeři/levely - najednou i nezavisle:
/// barvu <b>kamery</b> (klasicke pozadi) i vzhled <b>globalniho letajiciho pozadi</b>
/// (vlocky/hvezdy, <see cref="StarField"/>) - texturu, duhu, rotaci.
/// Umi take plynule prebarvit libovolnou UI grafiku.
/// </summary>
public class BackgroundMorph : MonoBehaviour
{
    /// <summary>Posledni probuzena instance.</summary>
    public static BackgroundMorph Instance { get; private set; }

    [Tooltip("Kamera, jejiz barvu pozadi budeme prelevat. Prazdne = Camera.main.")]
    [SerializeField] private Camera targetCamera;

    [Tooltip("Jak dlouho trva prelití barvy pozadi.")]
    [SerializeField] private float colorMorphDuration = 0.9f;

    [Tooltip("Globalni letajici pozadi (vlocky/hvezdy), kteremu se pri prechodu obrazovek meni vzhled.")]
    [SerializeField] private StarField currentField;

    /// <summary>Aktualni globalni letajici pozadi.</summary>
    public StarField CurrentField => currentField;

    private Coroutine _colorRoutine;
    private readonly Dictionary<Graphic, Coroutine> _graphicRoutines = new Dictionary<Graphic, Coroutine>();

    private void Awake()
    {
        // Only one instance is reachable. Whichever awoke last overwrites the others.
        Instance = this;
        if (targetCamera == null) targetCamera = Camera.main;
    }

    /// <summary>Jen barva pozadi kamery.</summary>
    public void MorphBackgroundColor(Color target, float duration = -1f)
    {
        // The camera is looked up again in case Camera.main was null at Awake. With no camera
        // found, the call does nothing.
        if (targetCamera == null) targetCamera = Camera.main;
        if (targetCamera == null) return;
        // Any running morph is stopped first so two routines do not fight. The new one starts from
        // the colour the old one had reached.
        if (_colorRoutine != null) StopCoroutine(_colorRoutine);
        // A duration of zero or less means the default colorMorphDuration.
        _colorRoutine = StartCoroutine(MorphColorRoutine(target, duration > 0 ? duration : colorMorphDuration));
    }

    private IEnumerator MorphColorRoutine(Color target, float duration)
    {
        Color start = targetCamera.backgroundColor;
        float elapsed = 0f;

        while (elapsed < duration)
        {
            // Unscaled time keeps the morph running even while Time.timeScale is 0.
            elapsed += Time.unscaledDeltaTime;
            // SmoothStep eases in and out. Halfway through the duration, t is 0.5.
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / duration));
            targetCamera.backgroundColor = Color.Lerp(start, target, t);
            yield return null;
        }

        // The loop can exit one frame short of the exact target, so the target colour is set
        // explicitly.
        targetCamera.backgroundColor = target;
        _colorRoutine = null;
    }

    /// <summary>
    /// Zmeni vzhled globalniho letajiciho pozadi (<see cref="currentField"/>): texturu, duhu, rotaci a tint.
    /// </summary>
    public void MorphParticles(Texture newTexture, bool rainbow, bool spin, Color? tint = null)
    {
        MorphField(currentField, newTexture, rainbow, spin, tint);
    }

    /// <summary>
    /// Zmeni vzhled libovolneho letajiciho pozadi <paramref name="field"/>.
    /// Neaktivni pozadi se zmeni okamzite, bez prechodu.
    /// </summary>
    public void MorphField(StarField field, Texture newTexture, bool rainbow, bool spin, Color? tint = null)
    {
        if (field == null) return;
        // The last argument asks for an instant change when the field is inactive, since it could
        // not animate then.
        field.ChangeLook(newTexture, rainbow, spin, tint,
            !field.isActiveAndEnabled);
    }

    /// <summary>
    /// Plynule prebarvi UI grafiku na cilovou barvu. Kdyz je komponenta neaktivni
    /// nebo barva uz odpovida, nastavi se hned.
    /// </summary>
    public void MorphGraphicColor(Graphic graphic, Color target, float duration = -1f)
    {
        if (graphic == null) return;
        // Each graphic has at most one running morph. A new call cancels the old one and restarts
        // from its current colour.
        if (_graphicRoutines.TryGetValue(graphic, out var running) && running != null)
            StopCoroutine(running);

        // Coroutines cannot start on an inactive behaviour, so the colour is set at once. Channels
        // differing by less than 0.004 (about one 8-bit step) count as equal and skip the
        // animation.
        if (!isActiveAndEnabled || ColorsEqual(graphic.color, target))
        {
            graphic.color = target;
            _graphicRoutines.Remove(graphic);
            return;
        }
        _graphicRoutines[graphic] = StartCoroutine(MorphGraphicRoutine(graphic,
            target, duration > 0 ? duration : colorMorphDuration));
    }

    private IEnumerator MorphGraphicRoutine(Graphic graphic, Color target, float duration)
    {
        Color start = graphic.color;
        float elapsed = 0f;
        // If the graphic is destroyed mid-morph, the loop ends instead of writing to a dead
        // object.
        while (elapsed < duration && graphic != null)
        {
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / duration));
            graphic.color = Color.Lerp(start, target, t);
            yield return null;
        }
        if (graphic != null) graphic.color = target;
        _graphicRoutines.Remove(graphic);
    }

    private static bool ColorsEqual(Color a, Color b) =>
        Mathf.Abs(a.r - b.r) < 0.004f && Mathf.Abs(a.g - b.g) < 0.004f &&
        Mathf.Abs(a.b - b.b) < 0.004f && Mathf.Abs(a.a - b.a) < 0.004f;

    public void Morph(Texture newTexture, bool rainbow, bool spin, Color backgroundColor,
                      Color? particleTint = null, float duration = -1f)
    {
        MorphParticles(newTexture, rainbow, spin, particleTint);
        MorphBackgroundColor(backgroundColor, duration);
    }
}
