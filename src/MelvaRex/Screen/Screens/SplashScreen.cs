/*
 * Runs the splash screen. Init resets the skip state, snaps the logo, line and "presents" elements
 * to their entry start, starts the entrance sequence and the loading-text blink, and reports ready
 * at once. Update accumulates a hold timer and moves on to the main menu after any key press, or
 * once the entrance has finished and the hold time has passed. The switch is retried every frame
 * until audio warmup is ready and the screen manager allows a switch. PlayExit stops running
 * coroutines and plays the out animations in reverse order.
 */
using MelvaRex.Controls;
using MelvaRex.Sound;
using MelvaRex.Utils;
using MelvaRex.Utils.Debug;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MelvaRex.Screen.Screens
{
    public class SplashScreen : BaseScreen
    {
        [SerializeField]
        private TextMeshProUGUI loadingText;
        [SerializeField]
        private TextMeshProUGUI versionText;
        [SerializeField]
        private TextMeshProUGUI versionValueText;

        [Header("Prilet (EntranceEffect komponenty)")]
        [SerializeField]
        private EntranceEffect logoEntrance;
        [SerializeField]
        private EntranceEffect lineEntrance;
        [SerializeField]
        private float lineThinHeight = 3f;
        [SerializeField]
        private float lineGrowDuration = 0.35f;
        [SerializeField]
        private RectTransform lineFullSizeReference;
        [SerializeField]
        private EntranceEffect presentsEntrance;

        [Header("Casovani")]
        [SerializeField]
        private float holdDuration = 3f;
        [SerializeField]
        private float loadingBlinkInterval = 0.4f;

        [SerializeField]
        private AudioSource sfxSource;

        /// <summary>
        /// Set once the switch to the main menu has been issued; after that, Update and TriggerSkip
        /// do nothing.
        /// </summary>
        private bool _proceeded;
        /// <summary>
        /// Latched by the first skip attempt so a blocked switch is retried on every following
        /// frame without another key press.
        /// </summary>
        private bool _skipRequested;
        /// <summary>
        /// Reset when the entrance sequence ends, so the hold time counts from the moment every
        /// element is fully shown.
        /// </summary>
        private float _timer;
        private bool _canSkip;
        private Coroutine _enterCoroutine;

        public override Type type => Type.SPLASH_SCREEN;

        private AudioClip revealSfx => GameSounds.Instance.splashReveal;

        /// <summary>
        /// StopAllCoroutines also ends the blink loop and any unfinished entrance. ExitRoutine is
        /// started afterwards, so that call does not stop it.
        /// </summary>
        public override void PlayExit(System.Action completed)
        {
            if (_enterCoroutine != null)
            {
                StopCoroutine(_enterCoroutine);
                _enterCoroutine = null;
            }
            StopAllCoroutines();
            StartCoroutine(ExitRoutine(completed));
        }

        /// <summary>
        /// The presents and line out animations run alongside each other, started 0.08 s apart in
        /// real time. Only the logo's out animation is awaited before completed is called.
        /// </summary>
        private IEnumerator ExitRoutine(System.Action completed)
        {
            if (presentsEntrance != null)
            {
                StartCoroutine(presentsEntrance.PlayOut());
            }

            yield return new WaitForSecondsRealtime(0.08f);

            if (lineEntrance != null)
            {
                StartCoroutine(lineEntrance.PlayOut());
            }

            yield return new WaitForSecondsRealtime(0.08f);

            if (logoEntrance != null)
            {
                yield return logoEntrance.PlayOut();
            }

            completed.Invoke();
        }

        /// <summary>
        /// completed is called straight after the coroutines start, without waiting for the
        /// animations. It is also called when setup throws, so the screen flow does not stall.
        /// </summary>
        public override void Init(System.Action completed)
        {
            try
            {
                loadingText.text = Singleton<LocalizationManager>.Instance.Get("splash.loading");
                versionText.text = Singleton<LocalizationManager>.Instance.Get("splash.version_label");
                versionValueText.text = GameUtils.GetGameVersion();
                _proceeded = false;
                _skipRequested = false;
                _canSkip = false;
                _timer = 0f;

                if (logoEntrance != null)
                {
                    logoEntrance.SnapToEntryStart();
                }
                if (lineEntrance != null)
                {
                    lineEntrance.SnapToEntryStart();
                }
                if (presentsEntrance != null)
                {
                    presentsEntrance.SnapToEntryStart();
                }

                _enterCoroutine = StartCoroutine(EnterSequenceRoutine());
                StartCoroutine(LoadingBlinkRoutine());
                completed.Invoke();
            }
            catch (System.Exception ex)
            {
                DebugGameUtils.LogErrorScreen("Init failed", ex);
                DebugUtils.LogException(ex.Message);
                completed.Invoke();
            }
        }

        /// <summary>
        /// The elements enter one after another, and the reveal sound plays right after the logo.
        /// _canSkip becomes true only at the end, so the timed advance waits for the full entrance
        /// while a key press can still skip at any point.
        /// </summary>
        private IEnumerator EnterSequenceRoutine()
        {
            if (logoEntrance != null)
            {
                yield return logoEntrance.PlayIn();

                if (sfxSource != null && revealSfx != null)
                {
                    sfxSource.PlayOneShot(revealSfx);
                }
            }

            if (lineEntrance != null)
            {
                yield return LineEntranceRoutine();
            }

            if (presentsEntrance != null)
            {
                yield return presentsEntrance.PlayIn();
            }

            _timer = 0f;
            _canSkip = true;
        }

        /// <summary>
        /// The target height is taken from the reference if one is set, or else from the line's own
        /// height before it is collapsed. Example: with a thin height of 3 and a full height of 43,
        /// halfway through the grow time the height is 23.
        /// </summary>
        private IEnumerator LineEntranceRoutine()
        {
            RectTransform rt = lineEntrance.GetComponent<RectTransform>();
            float fullHeight = lineFullSizeReference != null ? lineFullSizeReference.sizeDelta.y : rt.sizeDelta.y;
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, lineThinHeight);

            yield return lineEntrance.PlayIn();

            float t = 0f;
            while (t < lineGrowDuration)
            {
                t += Time.unscaledDeltaTime;
                float height = Mathf.Lerp(lineThinHeight, fullHeight, Mathf.Clamp01(t / lineGrowDuration));
                rt.sizeDelta = new Vector2(rt.sizeDelta.x, height);
                yield return null;
            }
            // Sets the exact full height even when lineGrowDuration is 0 or less and the loop
            // never runs.
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, fullHeight);
        }

        /// <summary>
        /// Switches alpha between 1 and 0.35 at each interval, in real time. The loop ends only
        /// when loadingText becomes null or the coroutine is stopped.
        /// </summary>
        private IEnumerator LoadingBlinkRoutine()
        {
            while (loadingText != null)
            {
                var c = loadingText.color;
                loadingText.color = new Color(c.r, c.g, c.b, c.a > 0.5f ? 0.35f : 1f);
                yield return new WaitForSecondsRealtime(loadingBlinkInterval);
            }
        }

        /// <summary>
        /// Declared with new, so it hides the base method and calls it explicitly.
        /// </summary>
        protected new void Update()
        {
            base.Update();

            if (_proceeded)
            {
                return;
            }

            // Each frame adds at most 0.1 s, so a 2 s stall moves the hold timer forward by only
            // 0.1 s.
            _timer += Mathf.Min(Time.unscaledDeltaTime, 0.1f);

            if (KeyBinds.AnyPressed(KeyBinds.InputContext.Screen)
                || _skipRequested
                || (_canSkip && _timer >= holdDuration))
            {
                TriggerSkip();
            }
        }

        private void TriggerSkip()
        {
            if (_proceeded)
            {
                return;
            }

            _skipRequested = true;

            // The method returns without setting _proceeded. Because _skipRequested stays true,
            // Update calls this method again on the next frame.
            if (!AudioStartupWarmup.IsReady || !Singleton<ScreenManager>.Instance.CanSwitchScreen())
            {
                return;
            }

            _proceeded = true;

            // Only the entrance sequence is stopped here; the blink loop keeps running until the
            // screen exits.
            if (_enterCoroutine != null)
            {
                StopCoroutine(_enterCoroutine);
            }

            Singleton<ScreenManager>.Instance.SwitchScreen(Type.MAIN_MENU, ScreenManager.TransitionType.FADE);
        }

        protected override void HandleBackButton()
        {
            // Na splash screenu neni co resetovat
        }
    }
}
