namespace MelvaRex.UI.Dialog
{
    /// <summary>
    /// Popup shown when the Demo build starts - runs the exact same Steam/Pokracovat
    /// logic as <see cref="DemoEndPopup"/> (stat-logged as "demo_start" instead of
    /// "demo_end").
    /// </summary>
    public class DemoStartPopup : DemoEndPopup
    {
        /// <summary>
        /// Only the telemetry source differs from the end popup.
        /// </summary>
        protected override string StatsSource => "demo_start";
    }
}
