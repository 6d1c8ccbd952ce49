/*
 * Completes after duration seconds, using ActionManager.WaitSeconds, which yields WaitForSeconds
 * and so counts scaled time. Force and clear stop the pending wait, so its callback cannot fire a
 * second Complete after the base class has already completed the action.
 */
using System;
using MelvaRex.Utils.Actions.Common;
using Object = UnityEngine.Object;

namespace MelvaRex.Utils.Actions.Impl {
    public class GameActionDelay : GameActionBase {
        /// <summary>
        /// GameActionSimple reads this: zero means complete right after the delegate runs, instead
        /// of starting a wait.
        /// </summary>
        public float duration;
        private UnityEngine.Coroutine delayCoroutine;

        public GameActionDelay(float duration = 0f, string actionName = null, Action completed = null) : base(actionName, completed) {
            this.duration = duration;
        }
        
        protected override void OnPerform() {
            delayCoroutine = ActionManager.Instance.WaitSeconds(duration, ()=>Complete());
        }

        protected override void OnForceComplete() {
            if (delayCoroutine != null) {
                ActionManager.Instance.StopWaitCoroutine(delayCoroutine);
            }
        }

        protected override void OnClear() {
            if (delayCoroutine != null) {
                ActionManager.Instance.StopWaitCoroutine(delayCoroutine);
            }
        }

        public override string ToString() {
            return base.ToString() + " [duration: " + duration + "s]";
        }
    }
}
