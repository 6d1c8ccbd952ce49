/*
 * Runs a queue of root GameActions one at a time. AddAction appends an action and InsertAction
 * puts one at the front; each is first checked against an optional size limit and given ids from a
 * running counter. Update is the trigger: when the queue is idle and non-empty it switches to
 * PERFORMING_ACTIONS, and PerformNextRootAction chains through the queue. Each root's completion
 * callback starts the next until the queue is empty and the state returns to WAITING_FOR_ACTIONS.
 * The serial and parallel helpers wrap several actions in one container so they take a single
 * queue slot.
 */
using UnityEngine;
using MelvaRex.Utils.Actions.Impl;
using System;
using System.Collections.Generic;
using MelvaRex.Utils.Debug;
using System.Text;

namespace MelvaRex.Utils.Actions.Common
{
    public class GameActions
    {
        public enum State
        {
            WAITING_FOR_ACTIONS,
            PERFORMING_ACTIONS
        }

        /// <summary>
        /// Holds waiting root actions only; the one being performed is removed from here and kept
        /// in currentRootAction.
        /// </summary>
        public readonly LinkedList<GameAction> queue = new LinkedList<GameAction>();
        /// <summary>
        /// Next id to hand out, starting at 1; this class never resets it, so numbering continues
        /// across all enqueued actions.
        /// </summary>
        private int counter = 1;

        private State state;
        private GameAction currentRootAction;
        private readonly string translatedGroup;
        private readonly int sizeLimit;

        public GameActions(string translatedGroup, int sizeLimit = 0)
        {
            this.translatedGroup = translatedGroup;
            this.sizeLimit = sizeLimit;
        }

        public void Update()
        {
            // Only an idle queue starts a chain. While it is performing, actions added later are
            // picked up by the running chain's callback instead.
            if (state == State.WAITING_FOR_ACTIONS)
            {
                if (queue.Count > 0)
                {
                    SetState(State.PERFORMING_ACTIONS);
                    PerformNextRootAction(() => SetState(State.WAITING_FOR_ACTIONS));
                }
            }
        }

        public void AddActions(params GameAction[] gameActions)
        {
            foreach (var gameAction in gameActions)
            {
                AddAction(gameAction);
            }
        }

        public void AddAction(GameAction gameAction)
        {
            if (!ValidateSizeLimit(gameAction))
            {
                return;
            }

            UpdateCounter(gameAction);
            DebugGameUtils.LogGameAction($"Queue {translatedGroup} adding {gameAction}", gameAction);
            LogInnerActions(gameAction);

            queue.AddLast(gameAction);
        }

        public void InsertAction(GameAction gameAction)
        {
            if (!ValidateSizeLimit(gameAction))
            {
                return;
            }

            UpdateCounter(gameAction);
            DebugGameUtils.LogGameAction($"Queue {translatedGroup} inserting {gameAction}", gameAction);
            LogInnerActions(gameAction, true);

            queue.AddFirst(gameAction);
        }

        private bool ValidateSizeLimit(GameAction gameAction)
        {
            // A limit of 0 means unlimited. Reaching the limit rejects the action with an error
            // and a full dump, and the action is dropped, not deferred.
            if (sizeLimit != 0 && queue.Count == sizeLimit)
            {
                DebugGameUtils.LogErrorGameAction($"Queue {translatedGroup} size limit {sizeLimit} reached!", gameAction);
                DumpToConsole();
                return false;
            }

            return true;
        }

        public void AddSerialActions(params GameAction[] gameActions)
        {
            // The container gets its children before it is enqueued, so the id assignment in
            // AddAction sees the whole tree.
            AddActions(new GameActionContainerSerial(), gameActions);
        }

        public void AddParallelActions(params GameAction[] gameActions)
        {
            AddActions(new GameActionContainerParallel(), gameActions);
        }

        public void InsertParallelActions(params GameAction[] gameActions)
        {
            InsertActions(new GameActionContainerParallel(), gameActions);
        }

        public void InsertSerialActions(params GameAction[] gameActions)
        {
            InsertActions(new GameActionContainerSerial(), gameActions);
        }

        private void AddActions(GameActionContainerBase gameActionContainerBase, params GameAction[] gameActions)
        {
            foreach (var gameAction in gameActions)
            {
                gameActionContainerBase.AddAction(gameAction);
            }

            AddAction(gameActionContainerBase);
        }

        private void InsertActions(GameActionContainerBase gameActionContainerBase, params GameAction[] gameActions)
        {
            foreach (var gameAction in gameActions)
            {
                gameActionContainerBase.AddAction(gameAction);
            }

            InsertAction(gameActionContainerBase);
        }

        /// <summary>
        /// Looks only at the top-level queued entries; children inside containers and the running
        /// root action are not searched.
        /// </summary>
        public List<T> GetSpecificGameActions<T>() where T : GameAction
        {
            List<T> list = new List<T>();

            foreach (var gameAction in queue)
            {
                if (gameAction is T t)
                {
                    list.Add(t);
                }
            }

            return list;
        }

        /// <summary>
        /// Only queued actions are forced; currentRootAction is not included.
        /// </summary>
        public void ForceComplete()
        {
            foreach (var gameAction in queue)
            {
                gameAction.ForceComplete();
            }
        }

        private void UpdateCounter(GameAction gameAction)
        {
            // The counter continues from the value SetId returns, plus one, so a container whose
            // children took ids moves the counter past them all.
            counter = gameAction.SetId(counter);
            counter++;
        }

        private void LogInnerActions(GameAction gameAction, bool isInsert = false)
        {
            var containerAction = gameAction as GameActionContainerBase;
            if (containerAction != null)
            {
                var actions = containerAction.GameActions;
                foreach (var action in actions)
                {
                    DebugGameUtils.LogGameAction($"{(isInsert ? "Inserting" : "Adding")} {action} ({action.GetType().Name}) into {gameAction}", gameAction);
                    // Recursive calls use the default isInsert, so nested levels are logged as
                    // "Adding".
                    LogInnerActions(action);
                }
            }
        }

        private void PerformNextRootAction(Action completed)
        {
            // The action is taken off the queue before Perform, so an InsertAction during its run
            // puts new work right after it rather than ahead of it.
            currentRootAction = queue.First.Value;
            queue.RemoveFirst();

            DebugGameUtils.LogGameAction($"Performing ROOT {currentRootAction} from {translatedGroup}", currentRootAction);

            currentRootAction.Perform(() =>
            {
                // The queue is checked when the root completes, not when the chain starts, so
                // actions added mid-run extend the same chain.
                if (queue.Count > 0)
                {
                    PerformNextRootAction(completed);
                }
                else
                {
                    // The current root is cleared before the callback so that state and
                    // currentRootAction agree once the queue goes idle.
                    currentRootAction = null;
                    completed();
                }
            });
        }

        public GameAction GetCurrentRootAction()
        {
            return currentRootAction;
        }

        public State GetState()
        {
            return state;
        }

        private void SetState(State state)
        {
            DebugGameUtils.LogGameAction($"STATE => {state}", null);
            this.state = state;
        }

        public void Clear()
        {
            // Calls each action's own Clear; the queue contents and the state are left as they
            // are.
            if (currentRootAction != null)
            {
                DebugGameUtils.LogGameAction($"CLEARING root action {currentRootAction}", null);
                currentRootAction.Clear();
            }

            foreach (var action in queue)
            {
                DebugGameUtils.LogGameAction($"CLEARING action {action}", null);
                action.Clear();
            }
        }

        private void DumpToConsole()
        {
            var stringBuilder = new System.Text.StringBuilder();
            Dump(stringBuilder);
            DebugUtils.Log(stringBuilder.ToString());
        }

        public StringBuilder Dump(StringBuilder stringBuilder = null)
        {
            stringBuilder ??= new StringBuilder();

            stringBuilder.AppendLine($"GROUP: {translatedGroup}");
            stringBuilder.AppendLine("");
            stringBuilder.AppendLine($"state: {state}");
            stringBuilder.AppendLine("");

            stringBuilder.AppendLine("currentAction:");
            if (currentRootAction != null)
            {
                DumpAction(stringBuilder, currentRootAction, "");
            }
            else
            {
                stringBuilder.Append("EMPTY\n");
            }

            stringBuilder.AppendLine("");
            stringBuilder.AppendLine($"queue ({queue.Count}):");

            if (queue.Count > 0)
            {
                foreach (var action in queue)
                {
                    DumpAction(stringBuilder, action, "");
                }
            }
            else
            {
                stringBuilder.AppendLine($"EMPTY");
            }

            return stringBuilder;
        }

        private void DumpAction(StringBuilder stringBuilder, GameAction gameAction, string indent)
        {
            var str = $"{indent}{gameAction} ({gameAction.GetType().Name})";
            stringBuilder.AppendLine(str);

            var containerAction = gameAction as GameActionContainerBase;
            if (containerAction != null)
            {
                var actions = containerAction.GameActions;
                foreach (var action in actions)
                {
                    // Each nesting level adds two underscores, so a container's children print
                    // indented beneath it.
                    DumpAction(stringBuilder, action, indent + "__");
                }
            }
        }
    }
}
