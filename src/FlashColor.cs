using UnityEngine;
using UnityEngine.UI;

// Blikani barvy Graphic komponenty - dve moznosti:
//   1. Pulse               - pravidelne blyknuti: klid -> prechod do Flash Color -> navrat do klidu.
//                             Faze se pri zapnuti synchronizuje s globalnim casem.
//   2. Continuous Rainbow   - nepretrzite cyklovani hue barevnym spektrem.
// Cas: s ignoreGamePause = true bezi na skutecnem case (i behem pauzy), jinak na GameClock.
[RequireComponent(typeof(Graphic))]
public class FlashColor : MonoBehaviour
{
    public enum Mode
    {
        Off = 0,
        Pulse = 1,
        ContinuousRainbow = 2,
    }

    [SerializeField] private Mode mode = Mode.Pulse;

    [Header("Pulse - casovani")]
    [Tooltip("Barva, do ktere se ma blyknout (napr. bila pro klasicky 'flash').")]
    [SerializeField] private Color flashColor = Color.white;
    [Tooltip("Jak dlouho (v sekundach) objekt zustane v klidu mezi jednotlivymi blesky.")]
    [SerializeField] private float intervalBetweenFlashes = 2f;
    [Tooltip("Jak dlouho trva prechod z klidove barvy do Flash Color.")]
    [SerializeField] private float flashInDuration = 0.08f;
    [Tooltip("Jak dlouho trva navrat z Flash Color zpet do klidove barvy.")]
    [SerializeField] private float flashOutDuration = 0.25f;
    [Tooltip("POZOR: pokud objekt uz MA barvu stejnou jako Flash Color (typicky bila Image na bilem spritu), blesk NEBUDE videt - neni kam 'blyknout'. Zaskrtni a nastav vlastni klidovou barvu odlisnou od Flash Color.")]
    [SerializeField] private bool useCustomRestColor;
    // Klidova barva nastavena explicit v Inspectoru - jinak se bere aktualni barva Graphic v Awake.
    [SerializeField] private Color customRestColor = new Color(0.6f, 0.6f, 0.6f, 1f);

    [Header("Continuous Rainbow")]
    [SerializeField] private float rainbowSpeed = 1f;          // pocet cyklu Hue za sekundu
    [SerializeField][Range(0f, 1f)] private float rainbowSaturation = 1f;
    [SerializeField][Range(0f, 1f)] private float rainbowValue = 1f;

    [Header("Plynuly prechod pri deaktivaci (SetFlashActive)")]
    [Tooltip("Jak dlouho trva plynuly prechod do klidove barvy, kdyz se zavola SetFlashActive(false) - misto okamziteho skoku.")]
    [SerializeField] private float deactivateFadeDuration = 0.15f;

    [Header("Pauza")]
    [Tooltip("Pokud zapnuto, behem hraci pauzy (viz MelvaRex.Managers.PauseUtil) zamrzne na miste - pouzij pro herni/gameplay prvky (napr. banner hlasky), NE pro tlacitka v menu/pause menu, ktera maji zustat animovana i behem pauzy.")]
    [SerializeField] private bool pauseWithGame;

    private bool _isDeactivating;       // prave se provadi "doznej a zmizej" prechod
    private Color _deactivateFromColor; // barva v momente deaktivace (odkud se plynule prechazi)
    private float _deactivateTimer;

    private Graphic _graphic;
    private Color _restColor;
    private PulseState _pulseState;
    private float _stateTimer;
    [Tooltip("Zapnute = pulz jede na skutecnem case, takze bezi i behem pauzy. Pro UI znacky (napr. oznaceni zaznamu), ne pro herni efekty.")]
    public bool ignoreGamePause;
    private bool _isActive = true;

    private float PulseTime => ignoreGamePause ? Time.unscaledTime : GameClock.Time;
    private float PulseDeltaTime => ignoreGamePause ? Time.unscaledDeltaTime : GameClock.DeltaTime;

    private enum PulseState { Waiting, FlashingIn, FlashingOut }

    void Awake()
    {
        _graphic = GetComponent<Graphic>();
        // The rest colour is taken once here; later changes to the Graphic colour need
        // RebaseRestColor or SetRestColor.
        _restColor = useCustomRestColor ? customRestColor : _graphic.color;
        if (useCustomRestColor)
            _graphic.color = _restColor;
        _pulseState = PulseState.Waiting;
    }

    void OnEnable()
    {
        // Faze pulzu se srovna s globalnim casem, aby vice objektu blikalo soucasne.
        if (mode == Mode.Pulse) SyncPulsePhaseToGlobalTime();
    }

    // Zapnuti/vypnuti blikani. Vypnuti plynule prejde do klidove barvy,
    // zapnuti srovna fazi pulzu s globalnim casem.
    public void SetFlashActive(bool active)
    {
        // Repeated calls with the same value do nothing, so a running fade is not restarted.
        if (_isActive == active) return;
        _isActive = active;

        if (!active) {
            // Plynuly prechod do klidove barvy misto okamziteho skoku.
            _isDeactivating = true;
            // Fades from whatever colour is showing now, such as mid-flash or a rainbow hue.
            _deactivateFromColor = (_graphic != null) ? _graphic.color : _restColor;
            _deactivateTimer = 0f;
        } else {
            _isDeactivating = false;
            SyncPulsePhaseToGlobalTime();
        }
    }

    // Nastavi stav a casovac pulzu podle toho, kde v cyklu se nachazi aktualni `PulseTime`.
    private void SyncPulsePhaseToGlobalTime()
    {
        float cycle = intervalBetweenFlashes + flashInDuration + flashOutDuration;
        // A zero or negative cycle would make the modulo below undefined, so the state is parked
        // in Waiting.
        if (cycle <= 0f) { _pulseState = PulseState.Waiting; _stateTimer = 0f; return; }

        // Example: interval 2, in 0.08, out 0.25 give a 2.33 s cycle; at time 2.05 the phase is
        // 2.05, so FlashingIn with timer 0.05.
        float phase = PulseTime % cycle;
        if (phase < intervalBetweenFlashes)
        {
            _pulseState = PulseState.Waiting;
            _stateTimer = phase;
        }
        else if (phase < intervalBetweenFlashes + flashInDuration)
        {
            _pulseState = PulseState.FlashingIn;
            _stateTimer = phase - intervalBetweenFlashes;
        }
        else
        {
            _pulseState = PulseState.FlashingOut;
            _stateTimer = phase - intervalBetweenFlashes - flashInDuration;
        }
    }

    // Prevezme aktualni barvu Graphic jako novou klidovou barvu.
    public void RebaseRestColor()
    {
        _restColor = _graphic.color;
    }

    void OnDisable()
    {
        // Pri vypnuti se vrati klidova barva.
        if (_graphic != null) _graphic.color = _restColor;
    }

    // --- Verejne API - runtime zmena modu.
    public void SetMode(Mode m) => mode = m;
    public void SetPulseMode() => mode = Mode.Pulse;
    public void SetRainbowMode() => mode = Mode.ContinuousRainbow;
    public void SetOff() => mode = Mode.Off;

    // Nastavi klidovou barvu; v modu Off se rovnou aplikuje.
    public void SetRestColor(Color color)
    {
        _restColor = color;
        if (mode == Mode.Off && _graphic != null) _graphic.color = color;
    }

    public void SetFlashColorValue(Color color) => flashColor = color;
    public void SetRainbowSpeedValue(float speed) => rainbowSpeed = speed;

    void Update()
    {
        // In Off mode a pending deactivate fade is never advanced, since this returns first.
        if (_graphic == null || mode == Mode.Off) return;

        if (_isDeactivating)
        {
            _deactivateTimer += PulseDeltaTime; // stejny zdroj casu jako pulz
            // The floor avoids dividing by zero when the fade duration is 0; t then reaches 1 on
            // the first frame.
            float t = Mathf.Clamp01(_deactivateTimer / Mathf.Max(deactivateFadeDuration, 0.001f));
            _graphic.color = Color.Lerp(_deactivateFromColor, _restColor, t);
            if (t >= 1f) _isDeactivating = false;
            return;
        }

        if (!_isActive) return;

        switch (mode)
        {
            case Mode.Pulse:
                UpdatePulse();
                break;

            case Mode.ContinuousRainbow:
                Color rainbow = Color.HSVToRGB(Mathf.Repeat(PulseTime * rainbowSpeed, 1f), rainbowSaturation, rainbowValue);
                // Keeps the existing alpha so the rainbow changes hue only, not transparency.
                rainbow.a = _graphic.color.a;
                _graphic.color = rainbow;
                break;
        }
    }

    // Stavovy automat pulzu: klid -> nabeh do Flash Color -> navrat do klidove barvy.
    private void UpdatePulse()
    {
        // Leftover time past a state's end is dropped on each transition, so pulses slowly drift
        // from the global phase.
        _stateTimer += PulseDeltaTime;

        switch (_pulseState)
        {
            case PulseState.Waiting:
                _graphic.color = _restColor;
                if (_stateTimer >= intervalBetweenFlashes)
                {
                    _pulseState = PulseState.FlashingIn;
                    _stateTimer = 0f;
                }
                break;

            case PulseState.FlashingIn:
                {
                    float t = Mathf.Clamp01(_stateTimer / Mathf.Max(flashInDuration, 0.001f));
                    _graphic.color = Color.Lerp(_restColor, flashColor, t);
                    if (t >= 1f)
                    {
                        _pulseState = PulseState.FlashingOut;
                        _stateTimer = 0f;
                    }
                    break;
                }

            case PulseState.FlashingOut:
                {
                    float t = Mathf.Clamp01(_stateTimer / Mathf.Max(flashOutDuration, 0.001f));
                    _graphic.color = Color.Lerp(flashColor, _restColor, t);
                    if (t >= 1f)
                    {
                        _pulseState = PulseState.Waiting;
                        _stateTimer = 0f;
                    }
                    break;
                }
        }
    }
}
