using UnityEngine;

/// <summary>
/// Vlnove krivky pro "demo" efekty (skakajici pismena, houpani uhlu hvezd).
/// </summary>
public static class DemoEasing
{
    public enum WaveMode
    {
        Bounce,
        Sine,
    }

    /// <summary>
    /// Value of the wave at time t: frequency in cycles per second, phase in radians. Sine swings
    /// between -amplitude and amplitude; Bounce hops between 0 and amplitude like a ball.
    /// </summary>
    public static float Evaluate(WaveMode mode, float t, float frequency, float amplitude, float phase)
    {
        float s = Mathf.Sin(t * frequency * 2f * Mathf.PI + phase);
        return (mode == WaveMode.Bounce ? Mathf.Abs(s) : s) * amplitude;
    }
}
