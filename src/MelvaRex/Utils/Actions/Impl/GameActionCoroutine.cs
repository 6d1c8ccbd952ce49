/*
 * Turns a coroutine into an action. Each run gets a fresh enumerator from the factory and starts
 * it on the ActionManager singleton, and the action completes when the enumerator ends.
 * Force-complete or clear stops the coroutine before the base class completes the action.
 */
using System;
using MelvaRex.Utils.Actions.Common;
using UnityEngine;

namespace MelvaRex.Utils.Actions.Impl {
    // Spusti libovolnou rutinu (IEnumerator) na ActionManageru a po jejim dokonceni necha akci Complete.
    public class GameActionCoroutine : GameActionBase {
        /// <summary>
        /// Called once per Perform, so each run gets a new enumerator rather than a spent one.
        /// </summary>
        private readonly Func<System.Collections.IEnumerator> routineFactory;
        private Coroutine runningCoroutine;

        public GameActionCoroutine(Func<System.Collections.IEnumerator> routineFactory, string actionName = null, Action completed = null) : base(actionName, completed) {
            this.routineFactory = routineFactory;
        }

        protected override void OnPerform() {
            runningCoroutine = ActionManager.Instance.StartCoroutine(Wrapper());
        }

        /// <summary>
        /// Unity runs a yielded IEnumerator as a nested coroutine and resumes only after it
        /// finishes, so Complete follows the whole routine.
        /// </summary>
        private System.Collections.IEnumerator Wrapper() {
            yield return routineFactory();
            Complete();
        }

        protected override void OnForceComplete() {
            if (runningCoroutine != null) {
                ActionManager.Instance.StopCoroutine(runningCoroutine);
            }
        }

        protected override void OnClear() {
            if (runningCoroutine != null) {
                ActionManager.Instance.StopCoroutine(runningCoroutine);
            }
        }
    }
}
