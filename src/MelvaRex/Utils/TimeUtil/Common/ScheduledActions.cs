/*
 * Holds one or more ScheduledAction entries that share a single due time. TimeManager stores these
 * batches by id and group and calls Perform once its client clock reaches time.
 */
using System;
using System.Collections.Generic;

namespace MelvaRex.Utils.TimeUtil.Common {

    public class ScheduledActions {
        readonly List<ScheduledAction> actions = new List<ScheduledAction>();

        public DateTime time;

        public int Count { get { return actions.Count; } }

        public ScheduledActions(DateTime time, params ScheduledAction[] scheduledAction) {
            this.time = time;
            actions.AddRange(scheduledAction);
        }

        public ScheduledActions(DateTime time, params Action[] actions) {
            this.time = time;
            foreach (Action action in actions) {
                Add(action);
            }
        }

        public ScheduledActions(DateTime time, Action action, string name = null) {
            this.time = time;
            Add(action, name);
        }

        /// <summary>
        /// Runs actions in insertion order with no exception handling. A throwing action therefore
        /// stops the ones after it, and the exception reaches the caller.
        /// </summary>
        public void Perform() {
            foreach (ScheduledAction scheduledAction in actions) {
                scheduledAction.Perform();
            }
        }

        public void Add(Action action, string name = null) {
            ScheduledAction scheduledAction = new ScheduledAction(action, name);
            actions.Add(scheduledAction);
        }

        /// <summary>
        /// Returns the internal list itself, so changes made through it alter this batch and its
        /// Count.
        /// </summary>
        public List<ScheduledAction> GetActions() {
            return actions;
        }

        public override string ToString() {
            return "[" + time.ToString("dd.MM.yyyy HH:mm:ss") + "] actions (" + actions.Count + ")";
        }
    }
}
