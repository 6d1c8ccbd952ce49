/*
 * Manual test that fills the default group with four root actions and then dumps the queues. The
 * roots are a parallel container of five delays, a 1 s delay, a serial container of three delays,
 * and two nested parallel containers around a 1 s delay. Each completion callback logs its own
 * action, so the log shows the order in which they finish.
 */
using MelvaRex.Utils.Actions.Common;
using MelvaRex.Utils.Actions.Impl;
using MelvaRex.Utils.Debug;
using UnityEngine;

namespace MelvaRex.Utils.Actions.Test {
	public class GameActionTest : MonoBehaviour {
	
		public void Start() {
			
		}

		public void Test() {
			DebugGameUtils.LogGameAction("TESTING...", null);
			
			// One counter is shared by both loops, so the delays get durations and names 0 to 4 in
			// the parallel container and 5 to 7 in the serial one.
			int i = 0;
			// Declared as null first so the lambda can refer to the container itself; it reads the
			// variable only when invoked, after assignment.
			GameActionContainerParallel rootPcont1 = null;
			rootPcont1 = new GameActionContainerParallel("Parallel Container 1",
				() => DebugGameUtils.LogGameAction("CustomCompleted " + rootPcont1, rootPcont1));
			for (int j = 0; j < 5; j++) {
				// Declared inside the loop so that each lambda captures its own delay rather than
				// the last one.
				GameActionDelay delay = null;
				delay = new GameActionDelay(i, i + "",
					() => DebugGameUtils.LogGameAction("CustomCompleted " + delay, delay));
				rootPcont1.AddAction(delay);
				i++;
			}
			Singleton<ActionManager>.Instance.AddAction(rootPcont1);

			GameActionDelay rootSleep = null;
			rootSleep = new GameActionDelay(1f, "root",
				() => DebugGameUtils.LogGameAction("CustomCompleted " + rootSleep, rootSleep));
			Singleton<ActionManager>.Instance.AddAction(rootSleep);

			GameActionContainerSerial rootScont2 = null;
			// The serial container's completion also dumps the queues, showing their state after
			// its last delay of 7 s.
			rootScont2 = new GameActionContainerSerial("Serial Container", () => {
				DebugGameUtils.LogGameAction("CustomCompleted " + rootScont2, rootScont2);
				Singleton<ActionManager>.Instance.DumpToConsole();
			});
			for (int j = 0; j < 3; j++) {
				GameActionDelay delay = null;
				delay = new GameActionDelay(i, i + "",
					() => DebugGameUtils.LogGameAction("CustomCompleted " + delay, delay));
				rootScont2.AddAction(delay);
				i++;
			}
			Singleton<ActionManager>.Instance.AddAction(rootScont2);

			// Container 2 holds container 3, which holds the inner delay; completion has to pass
			// up through both levels.
			GameActionContainerParallel rootPcont2 = null;
			rootPcont2 = new GameActionContainerParallel("Parallel Container 2", () => DebugGameUtils.LogGameAction("CustomCompleted " + rootPcont2, rootPcont2));
			GameActionContainerParallel rootPcont3 = null;
			rootPcont3 = new GameActionContainerParallel("Parallel Container 3", () => DebugGameUtils.LogGameAction("CustomCompleted " + rootPcont3, rootPcont3));
			GameActionDelay innerDelay = null;
			innerDelay = new GameActionDelay(1f, "inner", () => DebugGameUtils.LogGameAction("CustomCompleted " + innerDelay, innerDelay));
			rootPcont3.AddAction(innerDelay);
			rootPcont2.AddAction(rootPcont3);
			Singleton<ActionManager>.Instance.AddAction(rootPcont2);
			
			
			// Dumps right after enqueuing, before any frame has updated the queues.
			Singleton<ActionManager>.Instance.DumpToConsole();
		}
	}
}
