using System;

namespace MelvaRex.Utils.TimeUtil.Common {

    /// <summary>
    /// Represents an action that should be performed at the certain time.
    /// </summary>
    public class ScheduledAction {
        /// <summary>
        /// Callback invoked on Perform; a null action throws when performed.
        /// </summary>
        public readonly Action action;
        public string name;
        /// <summary>
        /// Local creation time, kept for reference.
        /// </summary>
        public DateTime added;

        public ScheduledAction(Action action, string name = null) {
            this.action = action;
            this.name = name;
            added = DateTime.Now;
        }

        public void Perform() {
            action();
        }

        public override string ToString() {
            return name ?? "UNNAMED";
        }
    }
}
