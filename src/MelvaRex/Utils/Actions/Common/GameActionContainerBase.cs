/*
 * Base for actions that hold a list of child GameActions. Callers append children with AddAction,
 * and subclasses call CheckCompletion once per finished child so the container completes itself
 * after the last one. Id assignment, forced completion and clearing are each passed down to every
 * child in list order.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using MelvaRex.Utils.Debug;

namespace MelvaRex.Utils.Actions.Common
{
    public abstract class GameActionContainerBase : GameActionBase
    {
        public List<GameAction> GameActions { get { return gameActions; } }

        protected int performedCount;
        protected readonly List<GameAction> gameActions = new List<GameAction>();

        protected GameActionContainerBase(string actionName = null, Action completed = null) : base(actionName, completed)
        {
        }

        public void AddAction(GameAction gameAction)
        {
            gameActions.Add(gameAction);
        }

        protected bool CheckCompletion()
        {
            performedCount++;
            DebugUtils.Assert(performedCount <= gameActions.Count, $"Can't perform more actions ({performedCount}) than actions we have assigned ({gameActions.Count})!");

            DebugGameUtils.LogGameAction($"Completed {this}", this);

            // With three children, the third call brings performedCount to 3 and triggers
            // Complete, while the first two calls return false.
            if (performedCount == gameActions.Count)
            {
                DebugGameUtils.LogGameAction($"Completed all actions in {this}", this);
                Complete();
                return true;
            }

            return false;
        }

        protected override int OnSetId(int id)
        {
            foreach (var gameAction in gameActions)
            {
                // Each child receives one more than the value the previous child returned, so ids
                // continue from wherever the previous child's subtree stopped.
                id++;
                id = gameAction.SetId(id);
            }

            return id;
        }

        protected override void OnForceComplete()
        {
            foreach (var gameAction in gameActions)
            {
                gameAction.ForceComplete();
            }
        }

        protected override void OnClear()
        {
            foreach (var gameAction in gameActions)
            {
                gameAction.Clear();
            }
        }

        public override string ToString()
        {
            // Any container that is not GameActionContainerParallel is labelled SERIAL.
            return $"CONTAINER {(this is Impl.GameActionContainerParallel ? "PARALLEL" : "SERIAL")} {base.ToString()} [actions: {gameActions.Count}, performedCount: {performedCount}]";
        }
    }
}
