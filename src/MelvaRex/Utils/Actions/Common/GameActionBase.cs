/*
 * Abstract base for queued actions. It keeps a state machine that goes from WAITING to PERFORMING,
 * FORCING_COMPLETE or CLEARING, and then to COMPLETED. Subclasses start their work in OnPerform
 * and must end by calling Complete. ForceComplete and Clear call their hook and then call Complete
 * themselves. Complete invokes both the per-run callback from Perform and the callback given to
 * the constructor. PerformStartTime is set when Perform starts and reset to -1 on completion, and
 * the ActionManager watchdog reads it.
 */
using System;
using MelvaRex.Utils.Debug;

namespace MelvaRex.Utils.Actions.Common {
    public abstract class GameActionBase : GameAction {
        protected string actionName;
        private int id = 0;
        /// <summary>
        /// Per-run callback, overwritten by each Perform call; completedExternal comes from the
        /// constructor and stays the same for every run.
        /// </summary>
        private Action completed;
        protected Action completedExternal;
        /// <summary>
        /// An action still WAITING cannot complete through Complete (it only logs an error);
        /// ForceComplete and Clear get past this by changing state first.
        /// </summary>
        private GameActionState state = GameActionState.WAITING;

        public GameActionState State => state;

        // Realny cas, kdy se tato akce spustila - hlidaci pes v ActionManageru podle nej pozna, ze uz bezi moc dlouho
        // a nikam nepokracuje (to je signal typicky chyby ve fronte).
        public float PerformStartTime { get; private set; } = -1f;

        protected GameActionBase(string actionName = null, Action completed = null) {
            this.actionName = actionName;
            completedExternal = completed;
        }

        /// <summary>
        /// Implementation of the action,  ends with Complete()
        /// </summary>
        protected abstract void OnPerform();

        /// <summary>
        /// Optional behaviour that skips the waiting for a force
        /// </summary>
        protected abstract void OnForceComplete();

        /// <summary>
        /// Optional behaviour that skips the waiting when cleared
        /// </summary>
        protected abstract void OnClear();

        /// <summary>
        /// The callback and state are stored before OnPerform, so an OnPerform that calls Complete
        /// synchronously already has a callback to fire. If OnPerform throws, the action is
        /// completed anyway so its container or queue can move on.
        /// </summary>
        public void Perform(Action completed = null) {
            try {
                this.completed = completed;
                DebugGameUtils.LogGameAction("Performing " + this, this);
                state = GameActionState.PERFORMING;
                PerformStartTime = GameClock.RealTimeWithoutPauses;
                OnPerform();
            }
            catch (Exception e) {
                DebugGameUtils.LogErrorGameAction($"Completing {this} ({this.GetType().Name}) by exception:\n" + e, null);
                Complete();
            }
        }

        /// <summary>
        /// State is set before the hook, so even a never-started action ends COMPLETED; a throwing
        /// hook is only logged and Complete still runs.
        /// </summary>
        public void ForceComplete() {
            state = GameActionState.FORCING_COMPLETE;
            try {
                OnForceComplete();
            }
            catch (Exception e) {
                DebugGameUtils.LogErrorGameAction($"Exception " + e + $"\n occured when force completing action " + this, this);
            }
            Complete();
        }

        public void Clear() {
            state = GameActionState.CLEARING;
            try  {
                OnClear();
            }
            catch (Exception e) {
                DebugGameUtils.LogErrorGameAction($"Exception " + e + $"\n occured when clearing action " + this, this);
            }
            Complete();
        }

        protected virtual int OnSetId(int id) {
            return id;
        }

        /// <summary>
        /// The field keeps the given id, while the caller gets whatever OnSetId returns (unchanged
        /// in the base class).
        /// </summary>
        public int SetId(int id) {
            this.id = id;
            id = OnSetId(id);
            return id;
        }

        /// <summary>
        /// Accepts completion only from the three running states; a second Complete on a COMPLETED
        /// action is a logged warning and fires no callbacks.
        /// </summary>
        protected void Complete() {
            switch (state) {
                case GameActionState.WAITING:
                    DebugGameUtils.LogErrorGameAction($"Can't complete action, it is not even started, yet! " + this, this);
                    break;
                case GameActionState.PERFORMING:
                case GameActionState.FORCING_COMPLETE:
                case GameActionState.CLEARING:
                    state = GameActionState.COMPLETED;
                    PerformStartTime = -1f; // uz nic nebezi = hlidaci pes nema na koho ukazovat
                    DebugGameUtils.LogGameAction("Completed " + this, this);
                    completed?.Invoke();
                    completedExternal?.Invoke();
                    break;
                case GameActionState.COMPLETED:
                    DebugGameUtils.LogWarningGameAction($"Can't complete action, it is already completed! " + this, this);
                    break;
				default: throw new ArgumentOutOfRangeException();
			}
        }

        /// <summary>
        /// Example: id 3, name "x", PERFORMING gives ACTION #3 "x" [PERFORMING]; id 0 and null name
        /// gives ACTION [WAITING].
        /// </summary>
        public override string ToString() {
            return $"ACTION" + (id == 0 ? "" : " #" + id) + (actionName != null ? " \"" + actionName + "\"" : "") + $" [" + state + "]";
        }
    }
}
