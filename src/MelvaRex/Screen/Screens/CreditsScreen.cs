/*
 * Runs the credits screen. Init starts the first credits track and places two star strips and a
 * rainbow wave offscreen. After the screen transition they slide in, and the strips start
 * spawning. The scrolling text fades the music out near its end and asks for the main menu when it
 * finishes, as the back button does. PlayExit fades the music unless it is already fading, stops
 * the scroll and slides the curtains back out. The last applied curtain offset is stored, and each
 * slide starts from it.
 */
using System;
using System.Collections;
using MelvaRex.Screen;
using MelvaRex.Screen.Screens;
using MelvaRex.Sound;
using MelvaRex.UI;
using MelvaRex.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace MelvaRex.Screen.Screens
{
    public class CreditsScreen : BaseScreen
    {
        public override Type type { get { return Type.CREDITS; } }

        [SerializeField] private Button backButton;
        [SerializeField] private ScrollingTextController scrollingText;

        [Header("Curtains")]
        [SerializeField] private RectTransform starsStripLeft;
        [SerializeField] private RectTransform starsStripRight;
        [SerializeField] private RectTransform backgroundRainbow;
        [SerializeField] private RectTransform backgroundCredits;
        [SerializeField] private float musicFadeOutDuration = 2f;

        [Tooltip("Seconds for the curtains to slide in or out.")]
        [SerializeField] private float stripSlideDuration = 1.1f;

        /// <summary>
        /// True from Init until Update queues the second track after the first one stops.
        /// </summary>
        private bool _playingFirstMusic = false;
        /// <summary>
        /// Set once a music fade has begun, from near the end of the scroll or from exit. It keeps
        /// the fade from running twice and stops the second track from starting during a fade.
        /// </summary>
        private bool _creditsEnding = false;
        /// <summary>
        /// Set by PlayExit so HandleBack cannot request another switch while the screen is leaving.
        /// </summary>
        private bool _leaving = false;
        /// <summary>
        /// Kept so PlayExit can stop an unfinished slide-in before it starts the slide-out.
        /// </summary>
        private Coroutine _stripRoutine;
        private WaveEdgeRectFeeder _rainbowWave;
        /// <summary>
        /// Rest positions are recorded once. Every offset is added to them, so recording them after
        /// a move would shift the rest point.
        /// </summary>
        private Vector2 _leftRest;
        private Vector2 _rightRest;
        private bool _decorationPrepared;
        /// <summary>
        /// The last applied offset. A slide starts here, so an interrupted slide carries on from
        /// where it stopped.
        /// </summary>
        private float _curtainOffset;

        private StarField MenuStarField
        {
            get { return BackgroundMorph.Instance != null ? BackgroundMorph.Instance.CurrentField : null; }
        }

        void Awake()
        {
            if (backButton != null) backButton.onClick.AddListener(HandleBack);
            if (scrollingText != null)
            {
                scrollingText.endOnComplete = true;
                // Finishing the scroll behaves like pressing back.
                scrollingText.OnScrollComplete += HandleBack;
                scrollingText.OnScrollNearComplete += HandleMusicFadeOut;
            }
        }

        void PrepareDecoration()
        {
            // Runs only the first time, while the strips are still at rest.
            if (!_decorationPrepared)
            {
                if (starsStripLeft != null) _leftRest = starsStripLeft.anchoredPosition;
                if (starsStripRight != null) _rightRest = starsStripRight.anchoredPosition;
                if (backgroundRainbow != null) _rainbowWave = backgroundRainbow.GetComponent<WaveEdgeRectFeeder>();
                _decorationPrepared = true;
            }

            if (backgroundCredits != null)
            {
                Image backgroundImage = backgroundCredits.GetComponent<Image>();
                if (backgroundImage != null) backgroundImage.enabled = false;
            }
        }

        float OffscreenOffset()
        {
            // Example: a width of 1080 gives 540. With no wave feeder the result is 540 + 50 + 300
            // = 890.
            float halfWidth = ((RectTransform)transform).rect.width * 0.5f;
            // The feeder's amplitude, variance and blend width are added so the wavy edge also
            // stays out of view.
            float wave = _rainbowWave != null
                ? _rainbowWave.waveAmplitude + _rainbowWave.waveAmplitudeVariance + _rainbowWave.blendWidth
                : 50f;
            return halfWidth + wave + 300f;
        }

        void SetCurtainOffset(float offset)
        {
            _curtainOffset = offset;
            if (_rainbowWave != null) _rainbowWave.curtainOffset = offset;
            // Both strips move apart by the same amount, and an offset of 0 puts them at rest.
            if (starsStripLeft != null) starsStripLeft.anchoredPosition = _leftRest + Vector2.left * offset;
            if (starsStripRight != null) starsStripRight.anchoredPosition = _rightRest + Vector2.right * offset;
        }

        void ForEachStrip(Action<StarField> action)
        {
            // A strip without a StarField is skipped.
            if (starsStripLeft != null)
            {
                StarField leftStarField = starsStripLeft.GetComponent<StarField>();
                if (leftStarField != null) action(leftStarField);
            }

            if (starsStripRight != null)
            {
                StarField rightStarField = starsStripRight.GetComponent<StarField>();
                if (rightStarField != null) action(rightStarField);
            }
        }

        public override void ApplyBackground()
        {
            PrepareDecoration();
            SetCurtainOffset(OffscreenOffset());

            // The menu's star field stops spawning while this screen is shown.
            if (MenuStarField != null) MenuStarField.StopSpawning();
        }

        public override void Init(Action completed)
        {
            _leaving = false;
            _creditsEnding = false;
            _playingFirstMusic = true;
            ScreenMusicPlayer.Instance.Play(GameSounds.Instance.creditsMusic, false, 0ul);

            PrepareDecoration();

            if (MenuStarField != null) MenuStarField.StopSpawning();
            // Each strip is started and stopped straight away while offscreen. Spawning resumes
            // when the slide-in ends.
            ForEachStrip(f =>
            {
                f.StartSpawning(true);
                f.StopSpawning();
            });
            SetCurtainOffset(OffscreenOffset());

            completed();
        }

        public override void AfterTransition()
        {
            // Slides in with no callback.
            _stripRoutine = StartCoroutine(SlideCurtains(true, null));
        }

        IEnumerator SlideCurtains(bool incoming, Action completed)
        {
            float from = _curtainOffset;
            // Slide-in aims for 0, the rest position. Slide-out works out the offscreen distance
            // again.
            float to = incoming ? 0f : OffscreenOffset();

            if (!incoming)
            {
                ForEachStrip(f => f.StopSpawning());
            }

            RectTransform content = scrollingText != null ? scrollingText.contentContainer : null;
            float textFrom = content != null ? content.anchoredPosition.y : 0f;
            // The text target is the scroll view height plus 100. Mathf.Max below keeps text that
            // is already higher from moving down.
            float textTo = content != null
                ? ((RectTransform)scrollingText.transform).rect.height + 100f
                : 0f;

            float elapsed = 0f;
            // Unscaled time is used, so the slide ignores Time.timeScale. Example: with a duration
            // of 1.1 and 0.55 elapsed, t is SmoothStep(0.5) = 0.5, which is halfway.
            while (elapsed < stripSlideDuration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / Mathf.Max(0.01f, stripSlideDuration)));

                SetCurtainOffset(Mathf.Lerp(from, to, t));

                if (!incoming && content != null)
                {
                    content.anchoredPosition = new Vector2(
                        content.anchoredPosition.x,
                        Mathf.Lerp(textFrom, Mathf.Max(textFrom, textTo), t));
                }

                yield return null;
            }

            // Sets the exact target, which also covers a duration of 0 or less, where the loop
            // never runs.
            SetCurtainOffset(to);

            if (incoming)
            {
                ForEachStrip(f => f.StartSpawning(true));
            }

            _stripRoutine = null;
            completed?.Invoke();
        }

        public override void PlayExit(Action completed)
        {
            _leaving = true;
            // Fades here only if the near-complete handler has not already done it.
            bool shouldFadeMusic = !_creditsEnding;
            _creditsEnding = true;
            if (shouldFadeMusic)
            {
                ScreenMusicPlayer.Instance.FadeOutAndStop(musicFadeOutDuration);
            }


            // Stops the scroll, and OnEnable turns it back on.
            if (scrollingText != null) scrollingText.enabled = false;

            // Stops any unfinished slide. The slide-out then starts from the current
            // _curtainOffset.
            if (_stripRoutine != null) StopCoroutine(_stripRoutine);

            OptionsState.ApplyFlyingBackground();

            _stripRoutine = StartCoroutine(SlideCurtains(false, completed));
        }

        private void HandleMusicFadeOut()
        {
            if (_creditsEnding) return;

            _creditsEnding = true;
            ScreenMusicPlayer.Instance.FadeOutAndStop(musicFadeOutDuration);
        }

        protected void Update()
        {
            base.Update();
            // When the first track stops by itself and no fade is under way, the second track is
            // played once.
            if (_playingFirstMusic && !_creditsEnding && !ScreenMusicPlayer.Instance.IsPlaying())
            {
                _playingFirstMusic = false;
                ScreenMusicPlayer.Instance.Play(GameSounds.Instance.creditsMusicSecond, false, 100000ul);
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (scrollingText != null) scrollingText.enabled = true;
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            // Clears the handle so a later PlayExit does not stop an old coroutine.
            _stripRoutine = null;
        }

        private void HandleBack()
        {
            // Does nothing during exit or when the manager refuses a switch.
            if (_leaving || !ScreenManager.Instance.CanSwitchScreen()) return;

            ScreenManager.Instance.SwitchScreen(Type.MAIN_MENU, ScreenManager.TransitionType.FADE);
        }

        protected override void HandleBackButton()
        {
            HandleBack();
        }
    }
}
