/*
 * Warms up the hidden gameplay screen over many frames so that activation costs are paid before
 * play, then puts every object back as it was. Prepare records each descendant's own active flag
 * and switches them all off. It pulses the bare screen, refreshes TMP sprite lookups and runs the
 * SignatureEditor preparation. Then, for each node whose ancestors were all active, it switches on
 * just that chain and pulses it, and finally it pulses a temporary grid cell. Pulse times each
 * activation and keeps the slowest one. After the states are restored, the screen's presentation
 * preparation runs and each text mesh is rebuilt, one text per frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using MelvaRex.Screen.Screens;
using MelvaRex.UI;
using MelvaRex.Utils;
using TMPro;
using UnityEngine;

namespace MelvaRex.Screen
{
    public static class GameplayStartupWarmup
    {
        /// <summary>
        /// Duration of the slowest Pulse since the last Prepare; MaxStepName holds its label.
        /// </summary>
        public static double MaxStepMilliseconds { get; private set; }
        public static string MaxStepName { get; private set; }

        private static void Pulse(GameScreen screen, string label, Action action = null)
        {
            // The Random state is restored afterwards, so any Random use by objects during
            // activation does not shift the game's random sequence.
            UnityEngine.Random.State state = UnityEngine.Random.state;
            var stopwatch = Stopwatch.StartNew();
            try
            {
                screen.gameObject.SetActive(true);
                action?.Invoke();
            }
            finally
            {
                // The screen is switched off again in the finally, even when the action throws.
                screen.gameObject.SetActive(false);
                UnityEngine.Random.state = state;
                if (stopwatch.Elapsed.TotalMilliseconds > MaxStepMilliseconds)
                {
                    MaxStepMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
                    MaxStepName = label;
                }
            }
        }

        public static IEnumerator Prepare()
        {
            MaxStepMilliseconds = 0;
            MaxStepName = null;
            var screen = Singleton<ScreenManager>.Instance.GetScreen<GameScreen>();
            // A missing screen, or one already showing, is left untouched.
            if (screen == null || screen.gameObject.activeInHierarchy)
                yield break;

            var nodes = screen.GetComponentsInChildren<Transform>(true);
            // Keyed by Transform and excludes the screen itself; these flags are what the outer
            // finally restores.
            var original = new Dictionary<Transform, bool>();
            foreach (var node in nodes)
                if (node != screen.transform)
                    original.Add(node, node.gameObject.activeSelf);

            // Switches off every descendant, so the next Pulse activates only the screen plus
            // whatever chain was switched on explicitly.
            Action isolate = () =>
            {
                foreach (var item in original)
                    item.Key.gameObject.SetActive(false);
            };
            isolate();

            GameObject probe = null;
            try
            {
                Pulse(screen, "GameScreen");
                isolate();
                yield return null;

                foreach (var asset in Resources.FindObjectsOfTypeAll<TMP_SpriteAsset>())
                {
                    asset.UpdateLookupTables();
                    yield return null;
                }

                foreach (var editor in screen.GetComponentsInChildren<SignatureEditor>(true))
                {
                    IEnumerator steps = editor.PrepareStartupUi();
                    while (steps.MoveNext())
                    {
                        // Isolation is reapplied before each yield in case an editor step switched
                        // objects on.
                        isolate();
                        yield return steps.Current;
                    }
                    isolate();
                }

                foreach (var node in nodes)
                {
                    if (node == screen.transform)
                        continue;

                    var chain = new List<Transform>();
                    bool activeChain = true;
                    // Walks from the node up to the screen and skips the node if any link was
                    // originally inactive. Example: node C under B under the screen with B
                    // inactive means C is never pulsed.
                    for (Transform t = node; t != screen.transform; t = t.parent)
                    {
                        if (!original[t])
                        {
                            activeChain = false;
                            break;
                        }
                        chain.Add(t);
                    }
                    if (!activeChain)
                        continue;

                    // Switching on the whole chain makes the node active in the hierarchy during
                    // the Pulse; isolate then clears it again.
                    foreach (var item in chain)
                        item.gameObject.SetActive(true);
                    try
                    {
                        Pulse(screen, node.name);
                    }
                    finally
                    {
                        isolate();
                    }
                    yield return null;
                }

                var game = screen.GetComponentInChildren<NumberMatrixGame>(true);
                if (game != null && game.cellPrefab != null)
                {
                    Pulse(screen, "Digit prototype", () =>
                    {
                        // The temporary cell is parented to the screen and initialised with 1, -12
                        // and 12 and with no bonus icon, then destroyed.
                        var cell = UnityEngine.Object.Instantiate(game.cellPrefab, screen.transform);
                        probe = cell.gameObject;
                        cell.Initialize(1);
                        cell.Initialize(-12);
                        cell.Initialize(12);
                        cell.SetBonusIcon(null);
                    });
                    probe.SetActive(false);
                    UnityEngine.Object.Destroy(probe);
                    probe = null;
                    yield return null;
                }
            }
            finally
            {
                // This finally also runs when the coroutine is stopped while suspended inside the
                // try. Null checks skip objects that were destroyed in the meantime.
                screen.gameObject.SetActive(false);
                if (probe != null)
                    UnityEngine.Object.Destroy(probe);
                foreach (var item in original)
                    if (item.Key != null)
                        item.Key.gameObject.SetActive(item.Value);
            }

            // The enumerator is drained inline and disposed, so its own finally blocks run even if
            // this coroutine ends early.
            var presentation = screen.PrepareStartupPresentation();
            try
            {
                while (presentation.MoveNext())
                    yield return presentation.Current;
            }
            finally
            {
                (presentation as IDisposable)?.Dispose();
            }

            foreach (var text in screen.GetComponentsInChildren<TMP_Text>(true))
            {
                text.ForceMeshUpdate(true);
                yield return null;
            }

            UnityEngine.Debug.Log($"[Gameplay Startup] UI prepared in separate frames; " +
                      $"max activation step {MaxStepMilliseconds:F1} ms ({MaxStepName}).");
        }
    }
}
