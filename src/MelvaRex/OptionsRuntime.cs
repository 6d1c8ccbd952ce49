/*
 * Pushes the loaded settings model out to the running game: display flags, a checked frame-rate
 * index, window placement and mode, audio and menu objects, the cursor and the flying background.
 * Window changes run as a coroutine hosted on the PersistenceManager instance, and only in a
 * player build outside the editor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MelvaRex
{
    /// <summary>
    /// Aplikuje ulozena herni nastaveni centralne pri nacteni save dat.
    /// </summary>
    public static class OptionsRuntime
    {
        public static void ApplyLoadedSettings(bool applyWindow = true)
        {
            PersistenceManager.DataModel s = PersistenceManager.Instance.Model;

            PersistenceManager.ApplyRuntimeDisplaySettings(s);

            int fps = s.SETTINGS_FPS;
            // An index outside Init.targetFPSs, or one pointing at a target of 1 or less, is
            // replaced by the index of OptionsDefaults.TargetFrameRate. If that default isn't in
            // the array, the next line uses index 4.
            if (fps < 0 || fps >= Init.targetFPSs.Length || Init.targetFPSs[fps] <= 1) fps = Array.IndexOf(Init.targetFPSs, OptionsDefaults.TargetFrameRate);
            if (fps < 0) fps = 4;
            // The checked index is written back to the menu's static field, which Save(SETTINGS)
            // later copies into the model.
            Screen.Screens.MainMenuScreen.fpsIndex = fps;

            Init.SetTargetFrameRate(fps);

            if (applyWindow && Application.isPlaying && !Application.isEditor)
            {
                PersistenceManager.Instance.StartCoroutine(ApplyWindow(s));
            }

            // Inactive objects are included so hidden audio systems and menus also pick up the
            // loaded values.
            foreach (NumberMatrixAudioSystem audio in UnityEngine.Object.FindObjectsByType<NumberMatrixAudioSystem>(FindObjectsInactive.Include))
                audio.LoadAndApplySavedSettings();
            foreach (Screen.Screens.MainMenuScreen menu in UnityEngine.Object.FindObjectsByType<Screen.Screens.MainMenuScreen>(FindObjectsInactive.Include))
                menu.ApplyLoadedVisualSettings();
            UI.CustomCursor.Refresh();
            OptionsState.ApplyFlyingBackground();
        }

        static IEnumerator ApplyWindow(PersistenceManager.DataModel model)
        {
            List<DisplayInfo> displays = new List<DisplayInfo>();
            UnityEngine.Screen.GetDisplayLayout(displays);

            // The saved monitor index is clamped to the displays found, so index 3 with two
            // displays becomes 1.
            int monitorIndex = Mathf.Clamp(model.SETTINGS_MONITOR_INDEX, 0, Mathf.Max(0, displays.Count - 1));
            if (displays.Count > 0)
            {
                DisplayInfo target = displays[monitorIndex];
                AsyncOperation move = UnityEngine.Screen.MoveMainWindowTo(ref target, Vector2Int.zero);
                // The resolution below is applied only after the move has finished.
                yield return move;
            }

            // A stored value that isn't a defined FullScreenMode falls back to FullScreenWindow. A
            // zero saved width or height keeps the current resolution and only changes the mode.
            FullScreenMode mode = Enum.IsDefined(typeof(FullScreenMode), model.SETTINGS_WINDOW_MODE)
                ? model.SETTINGS_WINDOW_MODE
                : FullScreenMode.FullScreenWindow;

            if (model.SETTINGS_RESOLUTION_WIDTH > 0 && model.SETTINGS_RESOLUTION_HEIGHT > 0)
            {
                UnityEngine.Screen.SetResolution(model.SETTINGS_RESOLUTION_WIDTH, model.SETTINGS_RESOLUTION_HEIGHT, mode);
            }
            else
            {
                Resolution cur = UnityEngine.Screen.currentResolution;
                UnityEngine.Screen.SetResolution(cur.width, cur.height, mode);
            }
        }
    }
}
