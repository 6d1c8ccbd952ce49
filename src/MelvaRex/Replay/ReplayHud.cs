/*
 * Mirrors the state of a ReplayPlayer in an in-game overlay and turns clicks and key presses into
 * commands for it. Awake finds or adds the player, then either binds an editor-built hierarchy
 * named ReplayHud or builds a smaller one in code, and hides it. Update shows the root when the
 * player starts playing and hides it when it stops, and on each start the controls slide up from
 * their hidden offset. Refresh runs on OnStateChanged, on language changes and on each start, and
 * rewrites the level counter, button availability, speed highlights and pause indicator. Update
 * also animates the TAB slide and the pause dot with unscaled time.
 */
using System.Collections.Generic;
using MelvaRex.Controls;
using MelvaRex.Screen;
using MelvaRex.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MelvaRex.Replay
{
    /// <summary>
    /// HUD prehravace zaznamu v HRE (ne v menu - tam je ReplayPanel).
    ///
    /// Spusteni a ukonceni je ReplayPlayer - tady se jen zrcadli jeho stav
    /// (OnStateChanged) a tlacitka mu predavaji prikazy.
    /// </summary>
    public class ReplayHud : MonoBehaviour
    {
        /// <summary>
        /// Awake looks for a player on the same GameObject when this is unassigned and adds one if
        /// none is found, so it refers to a player after Awake; later code still checks for null
        /// before each use.
        /// </summary>
        [Header("Napojeni")]
        [SerializeField] private ReplayPlayer replayPlayer;

        [Header("Vzhled (stejny jako zbytek hry)")]
        [SerializeField] private Sprite buttonSprite;
        /// <summary>
        /// markerColor, titleFont and bodyFont are read only when the HUD is built in code; Refresh
        /// also swaps textColor and activeColor on speed and pause labels to mark the current
        /// choice.
        /// </summary>
        [SerializeField] private Color markerColor = new Color(1f, 0.25f, 0.25f, 1f);
        [SerializeField] private Color textColor = new Color(0.8f, 0.87f, 1f, 1f);
        [SerializeField] private Color activeColor = new Color(0.35f, 1f, 0.45f, 1f);
        [SerializeField] private TMP_FontAsset titleFont;
        [SerializeField] private TMP_FontAsset bodyFont;

        [Header("Tlacitko pauzy (uprostred)")]
        [Tooltip("Obrazek tlacitka, kdyz zaznam BEZI (klik = pozastavit).")]
        [SerializeField] private Sprite pauseSprite;
        [Tooltip("Obrazek tlacitka, kdyz zaznam STOJI (klik = pokracovat).")]
        [SerializeField] private Sprite playSprite;

        /// <summary>
        /// Order matters: &lt;&lt; and &gt;&gt; move one index down or up, and each entry up to the
        /// eighth gets its own speed button.
        /// </summary>
        [Tooltip("Nabizene rychlosti prehravani - tlacitka << / >> (a klavesy - / +) mezi nimi prepinaji po krocich.")]
        [SerializeField] private float[] speeds = { 1f, 2f, 4f, 8f };

        private RectTransform _root;
        private MenuCursorController _cursor;
        private TMP_Text _marker;
        private TMP_Text _levelText;
        private Button _firstButton, _prevButton, _nextButton, _lastButton;
        /// <summary>
        /// Fixed eight slots; speeds after the eighth get no button in either build path, and
        /// Refresh walks the same bounded range.
        /// </summary>
        private readonly Button[] _speedButtons = new Button[8];
        private Button _pauseButton, _speedDownButton, _speedUpButton;
        private TMP_Text _speedText;

        [Header("Schovani ovladani (TAB)")]
        [Tooltip("O kolik ovladani sjede dolu, kdyz se TABem schova.")]
        [SerializeField] private float hideSlideDistance = 260f;
        /// <summary>
        /// Seconds for a full slide between shown and hidden; Update divides by this with a floor
        /// of 0.01, so a zero value cannot divide by zero.
        /// </summary>
        [SerializeField] private float hideSlideDuration = 0.3f;

        private bool _controlsHidden;
        private float _slideProgress; // 0 = ukazane, 1 = schovane (animuje se mezi tim)
        /// <summary>
        /// The DescHideText and DescShowText children of TABImage, looked up by
        /// CollectSlidingParts; either is null when absent.
        /// </summary>
        private GameObject _descHide, _descShow;
        /// <summary>
        /// Parallel lists: index i of _slidingRestPositions holds the anchored position that
        /// _slidingParts[i] had when CollectSlidingParts ran.
        /// </summary>
        private readonly List<RectTransform> _slidingParts = new List<RectTransform>();
        private readonly List<Vector2> _slidingRestPositions = new List<Vector2>();

        [Header("Pulzovani cervene tecky pri pauze")]
        [Tooltip("Kolik pulzu za sekundu.")]
        [SerializeField] private float pausePulseSpeed = 1.6f;
        [Tooltip("O kolik se tecka pri pulzu zvetsi (0.25 = az o ctvrtinu). "
                 + "Nikdy se NEZMENSUJE pod svou klidovou velikost - pulz jde vzdy jen nahoru.")]
        [SerializeField, Range(0f, 0.6f)] private float pausePulseScale = 0.22f;

        /// <summary>
        /// Rest scale of the pause dot, captured the first time it pulses; ResetActiveDot leaves
        /// the dot alone until _activeDotRestCached is set.
        /// </summary>
        private Vector3 _activeDotRestScale = Vector3.one;
        private bool _activeDotRestCached;
        /// <summary>
        /// Root position with the controls shown, captured by CollectSlidingParts and used as the
        /// base for every slide offset.
        /// </summary>
        private Vector2 _rootRestPosition;

        /// <summary>Index nabizene rychlosti nejblizsi k aktualni.</summary>
        private int CurrentSpeedIndex()
        {
            // Linear scan for the smallest distance to GameClock.Speed, and the strict comparison
            // keeps the lower index on ties. With speeds {1,2,4,8} and a clock speed of 3, index 1
            // (2x) wins the tie with 4x; at 5 the distances 1 and 3 pick index 2 (4x). An empty
            // array returns 0.
            int best = 0;
            for (int i = 1; i < speeds.Length; i++)
                if (Mathf.Abs(speeds[i] - GameClock.Speed) < Mathf.Abs(speeds[best] - GameClock.Speed)) best = i;
            return best;
        }

        private void StepSpeed(int delta)
        {
            if (replayPlayer == null || speeds == null || speeds.Length == 0) return;
            // Steps from the nearest offered speed, not the exact one, and clamps at both ends: at
            // 8x a further +1 stays at 8x, and at 3x a +1 gives 4x.
            int next = Mathf.Clamp(CurrentSpeedIndex() + delta, 0, speeds.Length - 1);
            replayPlayer.Speed = speeds[next];
        }

        private void Awake()
        {
            if (replayPlayer == null) replayPlayer = GetComponent<ReplayPlayer>();
            // Nouzova pojistka: bez ReplayPlayeru si ho HUD prida sam.
            if (replayPlayer == null)
            {
                replayPlayer = gameObject.AddComponent<ReplayPlayer>();
            }
            // BuildUi must run before SetVisible and before any Refresh, because both act only on
            // _root and the cached controls once they exist.
            BuildUi();
            SetVisible(false);
        }

        private void OnEnable()
        {
            // Each subscription here has a matching removal in OnDisable, so a disabled HUD gets
            // no Refresh calls from the player or from localization.
            if (replayPlayer != null) replayPlayer.OnStateChanged += Refresh;
            var loc = LocalizationManager.Instance;
            if (loc != null) loc.OnLanguageChanged += Refresh;
            SetVisible(replayPlayer != null && replayPlayer.IsPlaying);
        }

        private void OnDisable()
        {
            if (replayPlayer != null) replayPlayer.OnStateChanged -= Refresh;
            var loc = LocalizationManager.Instance;
            if (loc != null) loc.OnLanguageChanged -= Refresh;
        }

        private void Update()
        {
            bool playing = replayPlayer != null && replayPlayer.IsPlaying;
            // Comparing against activeSelf makes the show/hide branch run only when playback
            // starts or stops, not every frame.
            if (_root != null && _root.gameObject.activeSelf != playing)
            {
                SetVisible(playing);
                if (playing)
                {
                    // A fresh start clears the TAB state and puts the slide at fully hidden, so
                    // the controls then rise to their rest position over hideSlideDuration.
                    _controlsHidden = false;
                    _slideProgress = 1f; // zacne schovane a vyjede nahoru
                    ApplySlide();
                    Refresh();
                    // Kurzor pro ovladani HUDu - dohledat nebo pridat na root.
                    _cursor = MenuCursorController.EnsureFor(_root.gameObject);
                }
            }
            if (!playing) return;

            if (_cursor != null) _cursor.inputEnabled = !_controlsHidden; // schovane ovladani nereaguje

            UpdatePauseDotPulse();

            // The TAB toggle only flips the target; the block below does the movement over the
            // following frames.
            if (KeyBinds.WasPressed(InputActionId.GameToggleHud, KeyBinds.InputContext.Game))
                ToggleControlsHidden();

            float target = _controlsHidden ? 1f : 0f;
            if (!Mathf.Approximately(_slideProgress, target))
            {
                // Unscaled - animace jede i kdyz je zaznam pozastaveny (jinak by TAB za pauzy neanimoval).
                float step = Time.unscaledDeltaTime / Mathf.Max(0.01f, hideSlideDuration);
                // With a 0.3 s duration and a 60 fps frame of about 0.0167 s, progress moves about
                // 0.056 per frame and reaches the target in roughly 18 frames; MoveTowards never
                // overshoots it.
                _slideProgress = Mathf.MoveTowards(_slideProgress, target, step);
                ApplySlide();
            }
        }

        private void ToggleControlsHidden()
        {
            _controlsHidden = !_controlsHidden;
            // Napoveda TABu se prepne ihned, bez cekani na dobehnuti animace.
            if (_descHide != null) _descHide.SetActive(!_controlsHidden);
            if (_descShow != null) _descShow.SetActive(_controlsHidden);
        }

        private void ApplySlide()
        {
            // SmoothStep makes the motion start and end slowly; at progress 0.5 the eased value is
            // also 0.5, so with hideSlideDistance 260 the root sits 130 units below rest.
            float eased = Mathf.SmoothStep(0f, 1f, _slideProgress);
            // Offset je zaporny, protoze v Unity obrazovce roste nahoru - chceme ovladani dolu,
            // ne nekam do neviditelna.
            Vector2 offset = new Vector2(0f, -hideSlideDistance * eased);
            if (_root != null) _root.anchoredPosition = _rootRestPosition + offset;
            // These parts are children of the root, so subtracting the same offset cancels its
            // movement: in the 130-unit example TABImage and Marker get +130 locally and stay put
            // on screen.
            for (int i = 0; i < _slidingParts.Count; i++)
                if (_slidingParts[i] != null) _slidingParts[i].anchoredPosition = _slidingRestPositions[i] - offset;

            // Repeats the hint switch from ToggleControlsHidden, so the reset slide at playback
            // start also shows the matching TAB hint.
            if (_descHide != null) _descHide.SetActive(!_controlsHidden);
            if (_descShow != null) _descShow.SetActive(_controlsHidden);
        }

        /// <summary>Posouva se cely root HUDu; TABImage (napoveda TABu) a Marker (R) se ukladaji
        /// do _slidingParts a ApplySlide jim posun korene vraci zpet, takze zustavaji na miste.
        /// Klidove pozice se berou ze soucasneho stavu.</summary>
        private void CollectSlidingParts()
        {
            // Both lists are cleared first, so calling this again replaces the parts instead of
            // adding duplicates.
            _slidingParts.Clear();
            _slidingRestPositions.Clear();
            if (_root == null) return;
            // Rest positions come from the current layout, so this must run after every part is
            // placed; both build paths call it last.
            _rootRestPosition = _root.anchoredPosition;
            // Only direct children of the root named exactly TABImage or Marker are kept;
            // everything else moves with the root.
            foreach (Transform tr in _root)
            {
                if (tr.name != "TABImage" && tr.name != "Marker") continue;
                if (tr is RectTransform rt)
                {
                    _slidingParts.Add(rt);
                    _slidingRestPositions.Add(rt.anchoredPosition);
                }
            }

            var tabTr = _root.Find("TABImage");
            // Each hint is a direct child of TABImage and stays null when TABImage or the child is
            // missing, which ToggleControlsHidden and ApplySlide allow for.
            _descHide = tabTr != null && tabTr.Find("DescHideText") != null ? tabTr.Find("DescHideText").gameObject : null;
            _descShow = tabTr != null && tabTr.Find("DescShowText") != null ? tabTr.Find("DescShowText").gameObject : null;
        }

        private void SetVisible(bool visible)
        {
            if (_root != null) _root.gameObject.SetActive(visible);
        }

        private void Refresh()
        {
            if (replayPlayer == null || _root == null) return;

            // With a DisplayLevelCount of 0, count becomes 1 and number is clamped to 1, so all
            // four level buttons are disabled and the text reads Level 1 / 1.
            int count = Mathf.Max(1, replayPlayer.DisplayLevelCount);
            int number = Mathf.Clamp(replayPlayer.DisplayLevelNumber, 1, count);
            // Loc supplies the English template when no translation exists, and {n} and {total}
            // are then filled in by plain text replacement.
            if (_levelText != null) _levelText.text = Loc("replay.level_of", "Level {n} / {total}")
                .Replace("{n}", number.ToString()).Replace("{total}", count.ToString());

            // First and Prev need a level before the current one, Next and Last a level after it;
            // on level 3 of 3 only First and Prev stay clickable.
            if (_firstButton != null) _firstButton.interactable = number > 1;
            if (_prevButton != null) _prevButton.interactable = number > 1;
            if (_nextButton != null) _nextButton.interactable = number < count;
            if (_lastButton != null) _lastButton.interactable = number < count;

            for (int i = 0; i < speeds.Length && i < _speedButtons.Length; i++)
            {
                var button = _speedButtons[i];
                if (button == null) continue;
                // Highlighting needs an approximately exact match, unlike the nearest-index rule
                // for << and >>; at a clock speed of 3 no speed button is highlighted, but both <<
                // and >> still work.
                bool active = Mathf.Approximately(GameClock.Speed, speeds[i]);
                var label = button.GetComponentInChildren<TMP_Text>();
                if (label != null) label.color = active ? activeColor : textColor;
                var activeLayer = button.transform.Find("Active");
                if (activeLayer != null) activeLayer.gameObject.SetActive(active);
            }

            // << / >> prepinaji o krok dolu/nahoru - na krajich nabizenych rychlosti jsou neaktivni.
            int speedIndex = CurrentSpeedIndex();
            // With the default speeds, << is disabled at 1x and >> at 8x.
            if (_speedDownButton != null) _speedDownButton.interactable = speedIndex > 0;
            if (_speedUpButton != null) _speedUpButton.interactable = speedIndex < speeds.Length - 1;
            if (_speedText != null) _speedText.text = LocalizationManager.Instance.Get("replay.speed",
                ("value", FormatSpeed(GameClock.Speed)));

            if (_pauseButton != null)
            {
                bool paused = replayPlayer.IsPaused;
                // Textovy popisek se nastavuje jen kdyz je zapnuty.
                var label = _pauseButton.GetComponentInChildren<TMP_Text>(true);
                // GetComponentInChildren with true also finds a disabled label, and the activeSelf
                // check then skips it, so a button showing only a sprite keeps its label
                // unchanged.
                if (label != null && label.gameObject.activeSelf)
                {
                    label.text = paused ? ">" : "II";
                    label.color = paused ? activeColor : textColor; // zvyraznit kdyz zaznam STOJI
                }
                // Tecka "Active" se ukazuje jen pri pauze.
                var activeLayer = _pauseButton.transform.Find("Active");
                if (activeLayer != null)
                {
                    activeLayer.gameObject.SetActive(paused);
                    if (!paused) ResetActiveDot(activeLayer); // pri odpauzovani zpet na klidovou velikost
                }
            }
        }

        /// <summary>Pulzujici tecka na tlacitku pauzy - pulzuje, dokud je zaznam pozastaveny;
        /// jinak se vraci na klidovou velikost.
        ///
        /// Pulz jde VZDY jen NAHORU: tecka se nikdy nezmensuje pod svou klidovou velikost,
        /// jen se na chvilku zvetsi.</summary>
        private void UpdatePauseDotPulse()
        {
            // Called from Update on every frame of playback, while Refresh runs only on state
            // changes, so the per-frame scale animation belongs here.
            if (_pauseButton == null || replayPlayer == null) return;
            var activeLayer = _pauseButton.transform.Find("Active");
            if (activeLayer == null) return;

            if (replayPlayer.IsPaused) PulseActiveDot(activeLayer);
            else ResetActiveDot(activeLayer);
        }

        private void PulseActiveDot(Transform activeLayer)
        {
            // The first pulse stores the dot's current scale as its rest size, and later pulses
            // and resets scale from that value, not from the last scale applied.
            if (!_activeDotRestCached)
            {
                _activeDotRestScale = activeLayer.localScale;
                _activeDotRestCached = true;
            }
            // 0..1..0 (nikdy pod klidovou velikost), unscaled - jede i za pauzy hry
            float phase = (Mathf.Sin(Time.unscaledTime * pausePulseSpeed * Mathf.PI * 2f) * 0.5f + 0.5f);
            // The sine is mapped to 0..1, giving a factor from 1 to 1 + pausePulseScale: at 1.6
            // pulses per second and 0.22, one cycle takes 0.625 s and the dot grows to 1.22 times
            // its rest size and back.
            activeLayer.localScale = _activeDotRestScale * (1f + pausePulseScale * phase);
        }

        private void ResetActiveDot(Transform activeLayer)
        {
            // Before the first pulse there is no cached rest size, so the current scale is kept.
            if (!_activeDotRestCached) return;
            activeLayer.localScale = _activeDotRestScale;
        }

        // ------------------------------------------------------------------ UI build

        private void BuildUi()
        {
            // Prednost: UI pripravene v editoru pod jmenem "ReplayHud".
            RectTransform existing = transform.Find("ReplayHud") as RectTransform;
            // When a direct child named ReplayHud exists, it is bound as it is and nothing is
            // created.
            if (existing != null)
            {
                BindExistingUi(existing);
                return;
            }

            // Fallback: UI se postavi skriptem.
            _root = CreateRect("ReplayHud", transform, new Vector2(0f, 0f), new Vector2(0f, 0f),
                new Vector2(30f, 30f), new Vector2(520f, 160f));
            // CreateRect sets a centered pivot, so the pivot is reset to bottom-left here, putting
            // the root's lower-left corner 30 units from the parent's lower-left anchor.
            _root.pivot = new Vector2(0f, 0f);

            // Cervene R oznacuje, ze bezi zaznam.
            _marker = CreateText("Marker", _root, titleFont, 72f, markerColor, TextAlignmentOptions.Center);
            _marker.text = "R";
            SetRect(_marker.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(45f, 112f), new Vector2(80f, 80f));
            // BindExistingUi sets the same ignoreGamePause flag on a FlashColor placed in the
            // editor.
            var markerFlash = _marker.gameObject.AddComponent<FlashColor>();
            markerFlash.SetPulseMode();
            markerFlash.SetFlashColorValue(Color.white);
            markerFlash.ignoreGamePause = true;

            _levelText = CreateText("LevelText", _root, bodyFont, 26f, textColor, TextAlignmentOptions.Left);
            SetRect(_levelText.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(255f, 112f), new Vector2(300f, 50f));

            // The level buttons are 58 wide with centers 62 apart at x 45, 107, 169 and 231,
            // leaving a 4-unit gap between them.
            _firstButton = CreateButton("First", _root, new Vector2(45f, 45f), "|<", () => replayPlayer.FirstLevel(), 58f);
            _prevButton = CreateButton("Prev", _root, new Vector2(107f, 45f), "<", () => replayPlayer.PreviousLevel(), 58f);
            _nextButton = CreateButton("Next", _root, new Vector2(169f, 45f), ">", () => replayPlayer.NextLevel(), 58f);
            _lastButton = CreateButton("Last", _root, new Vector2(231f, 45f), ">|", () => replayPlayer.LastLevel(), 58f);

            for (int i = 0; i < speeds.Length && i < _speedButtons.Length; i++)
            {
                // Copying speeds[i] into a loop-local variable gives each lambda its own value;
                // capturing i would make every click read the final value of i.
                float speed = speeds[i];
                // Buttons start at x 320 and step by 66 with a width of 62, so the four default
                // speeds sit at 320, 386, 452 and 518.
                _speedButtons[i] = CreateButton("Speed" + i, _root, new Vector2(320f + i * 66f, 45f),
                    FormatSpeed(speed), () => replayPlayer.Speed = speed, 62f);
            }

            // The layout built in code has no Pause, SpeedDown, SpeedUp or SpeedText objects, so
            // those fields stay null and each use of them checks for null.
            CollectSlidingParts();
        }

        /// <summary>Napoji UI pripravene v editoru - hierarchie
        /// ReplayHud/Marker|LevelText|First|Prev|Next|Last|Speed0..n|Pause|SpeedDown|SpeedUp|SpeedText.
        /// Jen navaze tlacitka a texty, nic nevytvari.</summary>
        private void BindExistingUi(RectTransform root)
        {
            _root = root;
            _marker = FindIn<TMP_Text>(root, "Marker");
            _levelText = FindIn<TMP_Text>(root, "LevelText");
            if (_marker != null)
            {
                var markerFlash = _marker.GetComponent<FlashColor>();
                if (markerFlash != null) markerFlash.ignoreGamePause = true; // viz BuildUi
            }

            // Each lookup is by direct child name; a missing child leaves its field null, and the
            // matching Refresh step is skipped.
            _firstButton = BindButton(root, "First", () => replayPlayer.FirstLevel());
            _prevButton = BindButton(root, "Prev", () => replayPlayer.PreviousLevel());
            _nextButton = BindButton(root, "Next", () => replayPlayer.NextLevel());
            _lastButton = BindButton(root, "Last", () => replayPlayer.LastLevel());

            for (int i = 0; i < speeds.Length && i < _speedButtons.Length; i++)
            {
                float speed = speeds[i];
                _speedButtons[i] = BindButton(root, "Speed" + i, () => replayPlayer.Speed = speed);
            }

            _pauseButton = BindButton(root, "Pause", () => replayPlayer.TogglePause());
            _speedDownButton = BindButton(root, "SpeedDown", () => StepSpeed(-1));
            _speedUpButton = BindButton(root, "SpeedUp", () => StepSpeed(1));

            _speedText = FindIn<TMP_Text>(root, "SpeedText");

            CollectSlidingParts();
        }

        /// <summary>
        /// Whole values print without decimals and others with at most two: 2 gives 2x, 1.5 gives
        /// 1.5x and 0.125 gives 0.13x.
        /// </summary>
        private static string FormatSpeed(float speed) =>
            (Mathf.Approximately(speed, Mathf.Round(speed)) ? Mathf.RoundToInt(speed).ToString() : speed.ToString("0.##")) + "x";

        private static string Loc(string key, string fallback)
        {
            // A missing LocalizationManager is handled like a missing translation, and both return
            // the fallback.
            var loc = LocalizationManager.Instance;
            if (loc == null) return fallback;
            string value = loc.Get(key);
            return value == key ? fallback : value; // klic nenalezen -> zpatky na anglicky fallback
        }

        private static T FindIn<T>(Transform parent, string childName) where T : Component
        {
            // Searches only direct children and returns null for a null parent, a missing child or
            // a child without a T component.
            var child = parent != null ? parent.Find(childName) : null;
            return child != null ? child.GetComponent<T>() : null;
        }

        private Button BindButton(Transform parent, string childName, System.Action onClick)
        {
            var button = FindIn<Button>(parent, childName);
            if (button == null) return null;
            // Clears listeners set in the editor or by an earlier bind, so a click runs only this
            // wrapper, which skips the command while replayPlayer is null.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() => { if (replayPlayer != null) onClick(); });
            return button;
        }

        // ------------------------------------------------------------------ UI build (fallback - bez editorovyho prefabu / jineho buildu)

        private static RectTransform CreateRect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 pos, Vector2 size)
        {
            var rt = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            // Passing false for worldPositionStays keeps the local values SetRect assigns next,
            // with no adjustment for the parent's transform.
            rt.SetParent(parent, false);
            SetRect(rt, anchorMin, anchorMax, pos, size);
            return rt;
        }

        private static void SetRect(RectTransform rt, Vector2 anchorMin, Vector2 anchorMax, Vector2 pos, Vector2 size)
        {
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            // Every rect set up here gets a centered pivot, so pos places its center relative to
            // the anchor; callers that need another pivot set it afterwards, as BuildUi does for
            // the root.
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
        }

        private TMP_Text CreateText(string name, Transform parent, TMP_FontAsset font, float size, Color color,
            TextAlignmentOptions align)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var text = go.AddComponent<TextMeshProUGUI>();
            if (font != null) text.font = font;
            text.fontSize = size;
            text.color = color;
            text.alignment = align;
            // Labels do not block raycasts, so clicks on a button's text still reach the button's
            // image.
            text.raycastTarget = false;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            return text;
        }

        private Button CreateButton(string name, Transform parent, Vector2 pos, string label, System.Action onClick,
            float width = 64f)
        {
            var rt = CreateRect(name, parent, new Vector2(0f, 0f), new Vector2(0f, 0f), pos, new Vector2(width, 50f));

            var image = rt.gameObject.AddComponent<Image>();
            image.sprite = buttonSprite;
            image.type = Image.Type.Sliced;

            var button = rt.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(() => { if (replayPlayer != null) onClick(); });

            // Vrstva "Active" (poloprusvitna zelena) jako prvni dite, tedy pod popiskem -
            // zvyraznuje aktivni rychlost; ve vychozim stavu je vypnuta.
            var activeRt = CreateRect("Active", rt, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(8f, 8f));
            var activeImage = activeRt.gameObject.AddComponent<Image>();
            activeImage.sprite = buttonSprite;
            activeImage.type = Image.Type.Sliced;
            activeImage.color = new Color(0.35f, 1f, 0.45f, 0.5f);
            activeImage.raycastTarget = false;
            activeRt.SetAsFirstSibling();
            // Starts hidden; Refresh turns it on for the matching speed, or while playback is
            // paused on the pause button.
            activeRt.gameObject.SetActive(false);

            var text = CreateText("Text", rt, bodyFont, 22f, textColor, TextAlignmentOptions.Center);
            text.text = label;
            // Stretches the label over the whole button with zero margins, so center alignment
            // centers the text in the button.
            SetRect(text.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            return button;
        }
    }
}
