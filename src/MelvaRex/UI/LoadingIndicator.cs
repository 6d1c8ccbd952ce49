/*
 * Shows a shared spinning icon for short pulses or for as long as callers report work in progress.
 * Each trigger pushes a hold deadline forward, and BeginLoading/EndLoading keep a busy count. One
 * coroutine fades the icon in from its current alpha, waits until the count is zero and the
 * deadline has passed, then fades it out. Unscaled time is used throughout, so the icon still
 * spins and fades while Time.timeScale is zero.
 */
using UnityEngine;
using UnityEngine.UI;
using MelvaRex.Utils;

namespace MelvaRex.UI
{
    /// <summary>
    /// Malý "loading" indikátor — rotující ikona, která se na krátko objeví a zase zmizí.
    ///
    /// Indikátor je sdílený singleton. Jednorázové bliknutí = `Pulse()`. Dokud něco běží
    /// (volající si označí začátek a konec), drží se viditelný = `BeginLoading()` / `EndLoading()`.
    /// </summary>
    public class LoadingIndicator : Singleton<LoadingIndicator>
    {
        [SerializeField] private float rotationSpeedDegPerSec = 220f;
        [SerializeField] private float showDuration = 0.7f;
        [SerializeField] private float fadeDuration = 0.18f;
        [SerializeField] [Range(0f, 1f)] private float maxAlpha = 0.5f;
        [SerializeField] private Image icon;

        private Coroutine _pulseRoutine;
        /// <summary>
        /// Unscaled time until which the icon stays up after the busy count reaches zero; later
        /// calls only ever push it forward.
        /// </summary>
        private float _holdUntil;
        private bool _visible;
        private int _busyCount;

        protected override bool DontDestroy => false;

        protected override void Awake()
        {
            base.Awake();

            // Starts the icon fully transparent, so Update does not spin it until the first
            // fade-in.
            if (icon != null)
                SetAlpha(0f);
        }

        private void Update()
        {
            // Spins only while the icon can be seen; at 220 deg/s that is about 0.61 turns per
            // second.
            if (icon != null && icon.color.a > 0.001f)
                icon.rectTransform.Rotate(0f, 0f, -rotationSpeedDegPerSec * Time.unscaledDeltaTime);
        }

        public static void Pulse()
        {
            if (Instance != null)
                Instance.PulseInternal();
        }

        public static void BeginLoading()
        {
            LoadingIndicator instance = Instance;
            if (instance == null || instance.icon == null)
                return;

            instance._busyCount++;
            instance._holdUntil = Time.unscaledTime + instance.showDuration;
            instance._visible = true;

            // Restarts the routine even when it is already running, so a Begin call during a
            // fade-out fades back in from the current alpha.
            if (instance._pulseRoutine != null)
                instance.StopCoroutine(instance._pulseRoutine);
            instance._pulseRoutine = instance.StartCoroutine(instance.PulseRoutine());
        }

        public static void EndLoading()
        {
            LoadingIndicator instance = Instance;
            if (instance == null)
                return;

            // Clamped so an EndLoading call without a matching Begin cannot push the count below
            // zero.
            instance._busyCount = Mathf.Max(0, instance._busyCount - 1);
            // For example, ending at t = 10 s with showDuration 0.7 keeps the icon up until at
            // least 10.7 s.
            instance._holdUntil = Mathf.Max(instance._holdUntil, Time.unscaledTime + instance.showDuration);
        }

        private void PulseInternal()
        {
            if (icon == null)
                return;

            _holdUntil = Time.unscaledTime + showDuration;

            // While the routine runs, moving _holdUntil is enough, because its wait loop reads the
            // field on every frame.
            if (!_visible)
            {
                _visible = true;
                if (_pulseRoutine != null)
                    StopCoroutine(_pulseRoutine);
                _pulseRoutine = StartCoroutine(PulseRoutine());
            }
        }

        private System.Collections.IEnumerator PulseRoutine()
        {
            yield return Fade(icon.color.a, maxAlpha, fadeDuration);

            while (_busyCount > 0 || Time.unscaledTime < _holdUntil)
                yield return null;

            yield return Fade(maxAlpha, 0f, fadeDuration);

            _visible = false;
            _pulseRoutine = null;
        }

        private System.Collections.IEnumerator Fade(float from, float to, float duration)
        {
            float t = 0f;
            while (t < duration)
            {
                t += Time.unscaledDeltaTime;
                SetAlpha(Mathf.Lerp(from, to, Mathf.Clamp01(t / duration)));
                yield return null;
            }
            // Sets the exact end value after the last step, and also covers a duration of zero or
            // less, where the loop never runs. Example: fading from 0 to 0.5 over 0.18 s with 0.1
            // s frames gives 0.278, then 0.5.
            SetAlpha(to);
        }

        private void SetAlpha(float a)
        {
            // Color is a struct, so it is copied, changed and assigned back.
            Color color = icon.color;
            color.a = a;
            icon.color = color;
        }
    }
}
