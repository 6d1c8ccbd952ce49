using MelvaRex;
using MelvaRex.Controls;
using MelvaRex.Utils;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace MelvaRex.UI
{
    /// <summary>
    /// Vlastni kurzor mysi: z textury zvoleneho stylu (jinak 'cursorTexture') udela Unity kurzor pres
    /// Cursor.SetCursor. Je-li v nastaveni zapnuty systemovy kurzor, pouzije se systemovy.
    ///
    /// Nad editovatelnymi textovymi polickami (TMP_InputField) se zobrazi textovy kurzor 'textCursorTexture'.
    ///
    /// Prava packa a touchpad ovladace posouvaji ukazatel mysi. Kurzor je videt, dokud hrac pouziva mys
    /// nebo ukazatel ovlada packou.
    /// </summary>
    public class CustomCursor : MonoBehaviour
    {
        [Tooltip("Obrazek kurzoru (textura typu Cursor, citelna).")]
        [SerializeField] private Texture2D cursorTexture;
        [Tooltip("Bod kurzoru, ktery 'klika' - v pixelech od LEVEHO HORNIHO rohu textury (spicka sipky).")]
        [SerializeField] private Vector2 hotspot = new Vector2(8f, 5f);
        [Tooltip("Textovy kurzor nad textovymi policky (textura typu Cursor).")]
        [SerializeField] private Texture2D textCursorTexture;
        [SerializeField] private Vector2 textHotspot = new Vector2(32f, 32f);

        /// <summary>Nazvy stylu kurzoru - textury v Resources/Cursors/.</summary>
        public static readonly string[] StyleNames = new string[]
        {
            "cursor_arrow_blue", "cursor_arrow_white", "cursor_arrow_gold", "cursor_arrow_dark",
            "cursor_hand_white", "cursor_hand_blue", "cursor_hand_gold",
        };

        /// <summary>Loc klice nazvu stylu (stejne poradi jako StyleNames).</summary>
        public static readonly string[] StyleLocKeys = new string[]
        {
            "options.cursor_arrow_blue", "options.cursor_arrow_white", "options.cursor_arrow_gold", "options.cursor_arrow_dark",
            "options.cursor_hand_white", "options.cursor_hand_blue", "options.cursor_hand_gold",
        };

        private static readonly Texture2D[] s_styleTextures = new Texture2D[StyleNames.Length];
        private static readonly Vector2[] s_styleHotspots = new Vector2[StyleNames.Length];
        private static readonly bool[] s_styleLoaded = new bool[StyleNames.Length];

        public static int StyleCount => StyleNames.Length;

        /// <summary>Vybrany styl kurzoru (nastaveni SETTINGS_CURSOR_STYLE).</summary>
        public static int Style =>
            Singleton<PersistenceManager>.Instance == null
                ? 0
                : Mathf.Clamp(Singleton<PersistenceManager>.Instance.Model.SETTINGS_CURSOR_STYLE, 0, StyleNames.Length - 1);

        private int _appliedStyle = -1;
        private Vector2 _lastMouse = new Vector2(float.NaN, float.NaN);
        private Vector2 _visibilityLastMouse = new Vector2(float.NaN, float.NaN);
        private bool _overText;
        private bool _applied;
        private bool _appliedOverText;
        private readonly List<RaycastResult> _hits = new List<RaycastResult>();
        private static CustomCursor s_instance;

        // Kurzor je viditelny, dokud hrac pouziva mys (skutecny pohyb) nebo ukazatel ovlada packou.
        private static bool s_pointerUsed;

        private PointerEventData _pointer;
        private EventSystem _pointerEventSystem;

        private static bool s_padPointerUsed;

        // Minimalni posun mysi (v pixelech) mezi snimky, ktery se pocita jako skutecny pohyb mysi.
        private const float MouseMoveThreshold = 3f;

        private void Awake()
        {
            // The newest instance wins. Refresh and OnDestroy go through this static reference.
            s_instance = this;
        }

        private void Start()
        {
            Refresh();
        }

        private void OnDestroy()
        {
            if (s_instance == this) s_instance = null;
        }

        private static bool Enabled => Singleton<PersistenceManager>.Instance == null || !Singleton<PersistenceManager>.Instance.Model.SETTINGS_SYSTEM_CURSOR;

        /// <summary>Prenacte kurzor ze zvoleneho stylu (volat po zmene v nastaveni).</summary>
        public static void Refresh()
        {
            // Without an instance, Refresh still returns the OS cursor, so a settings change never
            // leaves a stale custom cursor.
            if (s_instance != null)
                s_instance.Apply(true);
            else
                // Zadna instance - vrat systemovy kurzor.
                Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
        }

        private void Update()
        {
            // Prava packa / touchpad jako ukazatel a viditelnost kurzoru podle pouzivaneho zarizeni.
            TickPadPointer();
            TickPointerVisibility();

            // The text-cursor check runs only when a text cursor is set and the custom cursor is
            // on. The pad pointer and visibility ticks above still run every frame.
            if (textCursorTexture == null || !Enabled) return;
            Mouse mouse = Mouse.current;
            if (mouse == null) return;
            Vector2 pos = mouse.position.ReadValue();
            // The raycast for text fields runs only when the pointer has moved. The NaN start
            // value makes the first frame always differ from it.
            if (pos == _lastMouse) return; // ukazatel se nehybe - nic se nezmenilo
            _lastMouse = pos;
            _overText = IsOverTextField(pos);
            Apply(false);
        }

        /// <summary>Zobrazi kurzor pri skutecnem pohybu mysi; kdyz hrac prave pouzil packu, je videt jen
        /// tehdy, kdyz packou ovlada ukazatel.</summary>
        private void TickPointerVisibility()
        {
            Mouse mouse = Mouse.current;
            if (mouse != null)
            {
                Vector2 pos = mouse.position.ReadValue();
                // Visibility is switched on only by movement larger than the threshold. Small
                // jitter or a warp of a few pixels does not bring the cursor back.
                if (IsRealMouseMove(pos)) s_pointerUsed = true;
                _visibilityLastMouse = pos;
            }
            // A gamepad input this frame overrides mouse visibility. The cursor stays shown only
            // if the stick or touchpad has been steering the pointer, so pad-driven warps keep it
            // visible while button presses hide it.
            if (KeyBinds.PadUsedThisFrame) s_pointerUsed = s_padPointerUsed;
            if (Cursor.visible != s_pointerUsed) Cursor.visible = s_pointerUsed;
        }

        /// <summary>Prava packa a touchpad ovladace posouvaji ukazatel mysi.</summary>
        private void TickPadPointer()
        {
            Gamepad gamepad = Gamepad.current;
            Mouse mouse = Mouse.current;
            // The touchpad delta is consumed before the early returns, so swipes made while no
            // gamepad or mouse is present, or while the window is unfocused, are dropped rather
            // than piling up and jumping the pointer later.
            Vector2 touchDelta = PadTouchpad.ConsumeDelta();

            if (gamepad == null || mouse == null)
            {
                s_padPointerUsed = false;
                return;
            }

            // Okno bez fokusu - ukazatel se neposouva.
            if (!Application.isFocused) return;

            // Stisk jineho ovladace packy - packa prestava slouzit jako ukazatel.
            if (KeyBinds.AnyPadControlPressed()) s_padPointerUsed = false;

            Vector2 move = Vector2.zero;

            Vector2 stick = gamepad.rightStick.ReadValue();
            float magnitude = stick.magnitude;
            if (magnitude >= padPointerDeadZone)
            {
                float t = Mathf.InverseLerp(padPointerDeadZone, 1f, Mathf.Min(1f, magnitude));
                // Rychlost v nasobcich vysky obrazovky za sekundu, nezavisle na time scale.
                move += (stick / magnitude) * (t * t) * padPointerSpeed * UnityEngine.Screen.height * Time.unscaledDeltaTime;
            }

            // Posun z touchpadu, prepocteny podle sirky obrazovky (osa Y obracene).
            if (touchDelta != Vector2.zero)
            {
                move += new Vector2(touchDelta.x, -touchDelta.y)
                    * (touchpadPointerSpeed * UnityEngine.Screen.width / PadTouchpad.Width);
            }

            if (move == Vector2.zero)
                return;

            // Clamping to width-1 and height-1 keeps the target on a real pixel, so repeated stick
            // pushes against an edge never drive the pointer off screen.
            Vector2 target = mouse.position.ReadValue() + move;
            target.x = Mathf.Clamp(target.x, 0f, UnityEngine.Screen.width - 1);
            target.y = Mathf.Clamp(target.y, 0f, UnityEngine.Screen.height - 1);

            // Presun systemoveho kurzoru a hned i pozice mysi v Input Systemu.
            mouse.WarpCursorPosition(target);
            // Warping alone moves the OS cursor, but the Input System mouse position would only
            // catch up on a later event. Writing the state directly makes this frame's reads
            // (text-field check, UI hover) see the new position.
            InputState.Change(mouse.position, target);

            s_padPointerUsed = true;
        }

        /// <summary>Skutecny pohyb mysi od posledniho snimku (nad prahem).</summary>
        private bool IsRealMouseMove(Vector2 pos)
        {
            // The NaN start value marks that there is no previous sample yet. The first frame
            // therefore never counts as movement.
            if (float.IsNaN(_visibilityLastMouse.x)) return false;          // prvni snimek
            // A previous position at exactly the origin is not used as a baseline, so a jump away
            // from (0,0) is never counted as movement.
            if (_visibilityLastMouse == Vector2.zero) return false;

            // Squared distances avoid a square root. A 3 px threshold compares against 9, so a
            // move of (2,2), with a squared length of 8, does not count.
            return (pos - _visibilityLastMouse).sqrMagnitude > MouseMoveThreshold * MouseMoveThreshold;
        }

        private bool IsOverTextField(Vector2 screenPos)
        {
            EventSystem es = EventSystem.current;
            if (es == null) return false;
            if (_pointer == null || _pointerEventSystem != es)
            {
                _pointer = new PointerEventData(es);
                _pointerEventSystem = es;
            }
            _pointer.position = screenPos;
            _hits.Clear();
            es.RaycastAll(_pointer, _hits);
            if (_hits.Count == 0) return false;
            // Jen editovatelne pole (interaktivni, ne jen pro cteni).
            TMP_InputField field = _hits[0].gameObject.GetComponentInParent<TMP_InputField>();
            return field != null && field.interactable && !field.readOnly;
        }

        /// <summary>Odhad hotspotu: prvni radek shora s viditelnymi pixely (alfa nad prahem) a stred viditelnych
        /// pixelu v nejvyse trech radcich od nej. Textura musi byt citelna.</summary>
        private static Vector2 DetectHotspot(Texture2D tex)
        {
            try
            {
                Color32[] px = tex.GetPixels32();
                int w = tex.width, h = tex.height;

                // prvni viditelny radek, pocitany shora; Unity uklada pixely odspodu
                int tipRow = -1;
                for (int y = 0; y < h && tipRow < 0; y++)
                {
                    // Pixel rows are stored bottom-up, so y counted from the top maps to row
                    // h-1-y. The returned Y is therefore measured from the top, which matches the
                    // hotspot convention.
                    int row = (h - 1 - y) * w;
                    for (int x = 0; x < w; x++)
                        if (px[row + x].a > 25) { tipRow = y; break; }
                }
                // A fully transparent texture yields (0,0), as does an unreadable texture in the
                // catch below.
                if (tipRow < 0) return Vector2.zero;

                // stredni vodorovna pozice viditelnych pixelu na trech radcich od spicky
                int minX = w, maxX = -1;
                for (int y = tipRow; y < Mathf.Min(h, tipRow + 3); y++)
                {
                    int row = (h - 1 - y) * w;
                    for (int x = 0; x < w; x++)
                    {
                        if (px[row + x].a <= 25) continue;
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                    }
                }
                // Example: visible pixels spanning x 6 to 10 in the three rows from tip row 2 give
                // a hotspot of (8, 2).
                return new Vector2((minX + maxX) * 0.5f, tipRow);
            }
            catch
            {
                // Textura neni citelna.
                return Vector2.zero;
            }
        }

        /// <summary>Nacte texturu stylu z Resources/Cursors/ (jen jednou) a odhadne jeji hotspot.</summary>
        private static bool TryGetStyle(int index, out Texture2D tex, out Vector2 hot)
        {
            tex = null;
            hot = Vector2.zero;
            if (index < 0 || index >= StyleNames.Length) return false;

            if (!s_styleLoaded[index])
            {
                // The slot is marked loaded before the load is attempted, so a missing resource is
                // looked up only once and then stays null.
                s_styleLoaded[index] = true;
                s_styleTextures[index] = Resources.Load<Texture2D>("Cursors/" + StyleNames[index]);
                if (s_styleTextures[index] != null)
                    s_styleHotspots[index] = DetectHotspot(s_styleTextures[index]);
            }

            tex = s_styleTextures[index];
            hot = s_styleHotspots[index];
            return tex != null;
        }

        private void Apply(bool force)
        {
            // Zvoleny styl, jinak sipka z inspektoru.
            if (!TryGetStyle(Style, out Texture2D tex, out Vector2 hot))
            {
                tex = cursorTexture;
                hot = hotspot;
            }
            // No texture from either the style or the inspector means the system cursor is used.
            // The text cursor is shown only on top of an active custom cursor.
            bool want = Enabled && tex != null;
            bool overText = want && _overText && textCursorTexture != null;
            // Cursor.SetCursor is called only when the enabled state, the text-field state or the
            // style changes, unless forced. Refresh forces it so a style reload takes effect even
            // when nothing else changed.
            if (!force && _applied == want && _appliedOverText == overText && _appliedStyle == Style) return;

            _applied = want;
            _appliedOverText = overText;
            _appliedStyle = Style;
            if (!want)
                Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
            else if (overText)
                Cursor.SetCursor(textCursorTexture, textHotspot, CursorMode.Auto);
            else
                Cursor.SetCursor(tex, hot, CursorMode.Auto);
        }

        [Header("Prava packa = ukazatel mysi (tooltipy na ovladaci)")]
        [Tooltip("Rychlost ukazatele pri plnem vychyleni - v nasobcich vysky obrazovky za sekundu.")]
        [SerializeField] private float padPointerSpeed = 1.1f;
        [Tooltip("Mrtva zona prave packy (0-1).")]
        [SerializeField] private float padPointerDeadZone = 0.2f;
        [Tooltip("Citlivost touchpadu ovladace - prejeti prstem pres celou sirku touchpadu posune ukazatel o tolikrat sirku obrazovky.")]
        [SerializeField] private float touchpadPointerSpeed = 1.2f;
    }
}
