/*
 * Exposes saved display and dialog options as read-only values, reading them live from the
 * PersistenceManager's model and using defaults when no model is found. VHS strengths are stored
 * as integers in which 0 means follow OptionsDefaults. EncodeStrength and DecodeStrength convert
 * between that form and 0..1 floats.
 */
using UnityEngine;

namespace MelvaRex
{
    public static class OptionsState
    {
        static PersistenceManager _cached;
        /// <summary>
        /// The manager is found once and cached, but Model is read through it on every call, so a
        /// replaced model is picked up. Unity's overloaded != treats a destroyed manager as null
        /// and starts a new search.
        /// </summary>
        static PersistenceManager.DataModel Model =>
            _cached != null ? _cached.Model : (_cached = UnityEngine.Object.FindAnyObjectByType<PersistenceManager>(FindObjectsInactive.Include))?.Model;

        public static bool FlyingBackgroundEnabled
        {
            // With no model, the flying background and opponent voices count as enabled, while
            // auto dialogs and VHS count as disabled.
            get { PersistenceManager.DataModel m = Model; return m == null || !m.SETTINGS_FLYING_BACKGROUND_OFF; }
        }

        public static bool OpponentVoicesEnabled
        {
            get { PersistenceManager.DataModel m = Model; return m == null || !m.SETTINGS_OPPONENT_VOICES_OFF; }
        }

        public static bool AutoAdvanceDialogsEnabled
        {
            get { PersistenceManager.DataModel m = Model; return m != null && m.SETTINGS_AUTO_DIALOGS; }
        }

        public static bool VhsEnabled
        {
            get { PersistenceManager.DataModel m = Model; return m != null && !m.SETTINGS_VHS_OFF; }
        }
        public static float VhsColor { get { return DecodeStrength(Model?.SETTINGS_VHS_COLOR ?? 0, OptionsDefaults.VhsColor); } }
        public static float VhsNoise { get { return DecodeStrength(Model?.SETTINGS_VHS_NOISE ?? 0, OptionsDefaults.VhsNoise); } }
        public static float VhsTracking { get { return DecodeStrength(Model?.SETTINGS_VHS_TRACKING ?? 0, OptionsDefaults.VhsTracking); } }
        public static float VhsFade { get { return DecodeStrength(Model?.SETTINGS_VHS_FADE ?? 0, OptionsDefaults.VhsFade); } }
        public static float VhsScanlines { get { return DecodeStrength(Model?.SETTINGS_VHS_SCANLINES ?? 0, OptionsDefaults.VhsScanlines); } }
        public static float VhsScanThickness { get { return DecodeStrength(Model?.SETTINGS_VHS_SCAN_THICKNESS ?? 0, OptionsDefaults.VhsScanThickness); } }
        public static float VhsRoll { get { return DecodeStrength(Model?.SETTINGS_VHS_ROLL ?? 0, OptionsDefaults.VhsRoll); } }

        static float DecodeStrength(int stored, float fallback)
        {
            // 0 yields the fallback. Any other value v maps to (v-1)/100, clamped, so 31 gives
            // 0.30.
            return stored > 0 ? Mathf.Clamp01((stored - 1) / 100f) : fallback;
        }

        public static int EncodeStrength(float value, float fallback)
        {
            int stored = Mathf.RoundToInt(Mathf.Clamp01(value) * 100f);
            // Storing the default as 0 lets the decoded value follow OptionsDefaults. With
            // fallback 0.5, the value 0.3 rounds to 30 and is stored as 31. The value 0.5 rounds
            // to 50, matches the default and is stored as 0.
            return stored == Mathf.RoundToInt(fallback * 100f) ? 0 : stored + 1;
        }

        public static void ApplyFlyingBackground()
        {
            StarField field = BackgroundMorph.Instance ? BackgroundMorph.Instance.CurrentField : null;
            // Nothing happens when there is no BackgroundMorph instance or it has no current
            // field.
            if (field == null) return;
            if (FlyingBackgroundEnabled) field.ResumeSpawning();
            else field.StopSpawning();
        }
    }
}
