using UnityEngine;

/// <summary>
/// Herni hodiny: cas hry, ktery se da pozastavit (pauza) a zrychlit (prehravani zaznamu).
/// Time counts game seconds (scaled frame time times Speed, nothing while paused);
/// RealTimeWithoutPauses counts real seconds outside pauses, whatever the speed.
/// </summary>
public static class GameClock
{
    private static float _time;
    private static float _realWithoutPauses;
    private static float _lastScaledTime;
    private static float _lastRealTime;
    private static float _speed = 1f;

    public static bool Paused { get; private set; }

    public static float Speed
    {
        get => _speed;
        set
        {
            Settle();
            _speed = Mathf.Max(0f, value);
        }
    }

    public static float DeltaTime => Paused ? 0f : UnityEngine.Time.deltaTime * _speed;

    public static float Time
    {
        get
        {
            Settle();
            return _time;
        }
    }

    public static float RealTimeWithoutPauses
    {
        get
        {
            Settle();
            return _realWithoutPauses;
        }
    }

    public static void SetPaused(bool paused)
    {
        Settle();
        Paused = paused;
    }

    // Pricte cas, ktery ubehl od posledniho dotazu, podle stavu, ktery do ted platil.
    private static void Settle()
    {
        float scaled = UnityEngine.Time.time;
        float real = UnityEngine.Time.unscaledTime;
        if (!Paused)
        {
            _time += Mathf.Max(0f, scaled - _lastScaledTime) * _speed;
            _realWithoutPauses += Mathf.Max(0f, real - _lastRealTime);
        }
        _lastScaledTime = scaled;
        _lastRealTime = real;
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetOnSessionStart()
    {
        _time = _realWithoutPauses = _lastScaledTime = _lastRealTime = 0f;
        _speed = 1f;
        Paused = false;
    }
}

/// <summary>
/// Ceka zadany pocet sekund herniho casu (<see cref="GameClock"/>): stoji v pauze a zrychluje se s hrou.
/// </summary>
public class WaitForGameSeconds : CustomYieldInstruction
{
    private readonly float _until;

    public WaitForGameSeconds(float seconds)
    {
        _until = GameClock.Time + seconds;
    }

    public override bool keepWaiting => GameClock.Time < _until;
}
