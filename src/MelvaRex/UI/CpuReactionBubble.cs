/*
 * Drives a speech bubble that pops between sprites: a dialogue sprite while dialogueRoot is
 * active, otherwise a timed reaction set through Show. Show only records the requested sprite and
 * its lifetime. Each Update counts that lifetime down, picks the target sprite, shrinks the old
 * sprite to zero before swapping and grows the new one. ApplyVisual then writes sprite, scale,
 * mirroring and bob to the Image and RectTransform. _scale, _shown and _target are the shared
 * state, and HideImmediate resets them at once.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MelvaRex.UI
{
    /// <summary>
    /// Bublina u portretu bota - ukazuje, jak prave reaguje.
    /// Dokud je otevreny dialog, sviti v ni '...'.
    /// </summary>
    [RequireComponent(typeof(Image))]
    public class CpuReactionBubble : MonoBehaviour
    {
        public enum Kind
        {
            Idea,
            Laugh,
            PlayerLost,
            PlayerWon
        }

        [Header("Obrazky")]
        [SerializeField] private Sprite dialogueSprite;
        [SerializeField] private Sprite ideaSprite;
        [SerializeField] private Sprite laughSprite;
        [SerializeField] private Sprite playerLostSprite;
        [SerializeField] private Sprite playerWonSprite;

        [Tooltip("Jak dlouho (herni sekundy) zustane kratka reakce (napad, smich).")]
        [SerializeField] private float showSeconds = 2.2f;
        [Tooltip("Jak dlouho zustane reakce na konec hry (pak ji pripadne vystridá '...' outro dialogu).")]
        [SerializeField] private float gameOverShowSeconds = 5f;

        [Header("Chovani")]
        [Tooltip("Dialogove okno - dokud je aktivni, sviti v bubline '...'.")]
        [SerializeField] private GameObject dialogueRoot;

        [SerializeField] private float popInSeconds = 0.25f;
        [SerializeField] private float popOutSeconds = 0.15f;
        [Tooltip("Prevratit bublinu vodorovne (ocasek pak miri doprava k portretu).")]
        [SerializeField] private bool mirrorHorizontally = true;

        [Tooltip("Jemne pohupovani, dokud je bublina videt (px).")]
        [SerializeField] private float bobAmount = 4f;
        [SerializeField] private float bobSpeed = 3f;

        private Image _image;
        private RectTransform _rect;
        /// <summary>
        /// Anchored position taken once in Awake; each frame's bob offset is added to it, so moving
        /// the bubble elsewhere needs this value updated too.
        /// </summary>
        private Vector2 _restPos;
        private bool _restCaptured;

        private Sprite _flashSprite;
        private float _flashLeft;

        private Sprite _shown;
        private float _scale;
        private Sprite _target;

        private float _time;

        private void Awake()
        {
            _image = GetComponent<Image>();
            _rect = (RectTransform)transform;
            CaptureRest();
            ApplyVisual();
        }

        private void CaptureRest()
        {
            if (_restCaptured || _rect == null)
            {
                return;
            }

            _restPos = _rect.anchoredPosition;
            _restCaptured = true;
        }

        public void Show(Kind kind)
        {
            var s = kind switch
            {
                Kind.Idea => ideaSprite,
                Kind.Laugh => laughSprite,
                Kind.PlayerLost => playerLostSprite,
                _ => playerWonSprite
            };

            // A kind without an assigned sprite is ignored, leaving any current reaction
            // untouched.
            if (s == null)
            {
                return;
            }

            _flashSprite = s;
            _flashLeft = kind == Kind.PlayerLost || kind == Kind.PlayerWon ? gameOverShowSeconds : showSeconds;

            if (_shown == s)
            {
                // stejny obrazek uz je videt -> jen ho znovu "pripne" od zacatku
                _scale = 0f;
            }
        }

        public void HideImmediate()
        {
            _flashSprite = null;
            _flashLeft = 0f;
            _shown = null;
            _target = null;
            _scale = 0f;
            ApplyVisual();
        }

        private void Update()
        {
            // Frame time is capped at 0.1 s so one long frame cannot skip a whole pop-in or
            // pop-out.
            var dt = Mathf.Min(GameClock.DeltaTime, 0.1f);
            _time += dt;

            if (_flashLeft > 0f)
            {
                _flashLeft -= dt;
                if (_flashLeft <= 0f)
                {
                    _flashSprite = null;
                }
            }

            var dialogueOpen = dialogueRoot != null && dialogueRoot.activeInHierarchy;
            // The dialogue wins over any reaction. The reaction timer keeps running underneath, so
            // a short reaction can expire while hidden.
            _target = dialogueOpen ? dialogueSprite : _flashSprite;

            if (_shown != _target)
            {
                // nejdriv se stary obrazek "odlepi", pak prisune novy
                if (_shown != null && _scale > 0f)
                {
                    // With popOutSeconds 0.15 and 0.05 s frames, a fully shown bubble shrinks 1 →
                    // 0.67 → 0.33 → 0 over three frames. The 0.01 floor keeps a zero setting from
                    // dividing by zero.
                    _scale = Mathf.Max(0f, _scale - dt / Mathf.Max(0.01f, popOutSeconds));
                }

                // An empty bubble swaps to the target at once with no pop-out, and the new sprite
                // starts growing from zero on the next frame.
                if (_shown == null || _scale <= 0f)
                {
                    _shown = _target;
                    _scale = 0f;
                }
            }
            else if (_shown != null && _scale < 1f)
            {
                _scale = Mathf.Min(1f, _scale + dt / Mathf.Max(0.01f, popInSeconds));
            }

            ApplyVisual();
        }

        private void ApplyVisual()
        {
            if (_image == null)
            {
                return;
            }

            // A newly swapped sprite is enabled from scale zero because it already equals the
            // target. While shrinking, the old sprite stays enabled as long as its scale is above
            // zero.
            var visible = _shown != null && (_scale > 0f || _shown == _target);
            _image.enabled = visible && _shown != null;
            if (_shown != null)
            {
                _image.sprite = _shown;
            }

            var t = _scale;
            // vyhoupnuti: mirny prekmit, at to neni linearni
            var eased = t < 1f ? Mathf.Sin(t * Mathf.PI * 0.5f) * (1f + 0.15f * Mathf.Sin(t * Mathf.PI)) : 1f;
            // A negative x scale flips the bubble horizontally without needing a mirrored sprite.
            _rect.localScale = new Vector3(mirrorHorizontally ? -eased : eased, eased, 1f);

            if (_restCaptured)
            {
                // Bob amplitude is multiplied by the pop scale, so the bubble sits still while
                // hidden and sways fully only at full size.
                _rect.anchoredPosition = _restPos + new Vector2(0f, Mathf.Sin(_time * bobSpeed) * bobAmount * t);
            }
        }
    }
}
