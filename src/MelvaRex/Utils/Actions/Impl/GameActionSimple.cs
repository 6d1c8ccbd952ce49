/*
 * Runs the delegate synchronously, then completes at once when duration is 0; otherwise it uses
 * the inherited delay. For example, duration 0.5 runs the delegate and completes about 0.5 s
 * later.
 */
using System;
using MelvaRex.Utils.Actions.Common;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MelvaRex.Utils.Actions.Impl {
    public class GameActionSimple : GameActionDelay {
        private readonly Action perform;
        public GameActionSimple(Action perform, float duration = 0f, string actionName = null, Action completed = null) : base(duration, actionName, completed) {
            this.perform = perform;
        }
        
        protected override void OnPerform() {
            perform();
            if (duration == 0f) {
                Complete();
            } else {
                base.OnPerform();
            }
        }
    }
}
