/*
 * Starts every child at once and passes each one a completion callback that calls the inherited
 * CheckCompletion. An empty container completes at once, because no child callback would ever
 * fire.
 */
using System;
using MelvaRex.Utils.Actions.Common;
using MelvaRex.Utils.Debug;
using Object = UnityEngine.Object;


namespace MelvaRex.Utils.Actions.Impl {
	public class GameActionContainerParallel : GameActionContainerBase {
		public GameActionContainerParallel(string actionName = null, Action completed = null) : base(actionName, completed) {}

		protected override void OnPerform() {
			foreach (GameAction gameAction in gameActions) {
				gameAction.Perform(()=> {
					CheckCompletion();
				});
			}
			if (gameActions.Count == 0) {
				Complete();
			}
		}
	}
}
