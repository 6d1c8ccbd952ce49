/*
 * Runs children one at a time, starting the one at performedCount. When a child finishes and
 * CheckCompletion returns false, OnPerform runs again for the next child. An empty container
 * completes immediately.
 */
using System;
using MelvaRex.Utils.Actions.Common;
using MelvaRex.Utils.Debug;
using Object = UnityEngine.Object;

namespace MelvaRex.Utils.Actions.Impl {
	public class GameActionContainerSerial : GameActionContainerBase {
		public GameActionContainerSerial(string actionName = null, Action completed = null) : base(actionName, completed) {}

		protected override void OnPerform() {
			if (gameActions.Count > 0) {
				gameActions[performedCount].Perform(() => {
					if (!CheckCompletion()) {
						OnPerform();
					}
				});
			} else {
				Complete();
			}
		}
	}
}
