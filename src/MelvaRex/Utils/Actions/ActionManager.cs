using System;
using System.Collections;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using MelvaRex.Utils.Actions.Common;
using MelvaRex.Utils.Actions.Impl;
using MelvaRex.Utils.Debug;
using GameActions = MelvaRex.Utils.Actions.Common.GameActions;

namespace MelvaRex.Utils.Actions {
	/// <summary>
	/// Keeps one named GameActions queue per group; a null group always maps to
	/// DEFAULT_ACTION_GROUP_NAME.
	/// </summary>
	public class ActionManager : Singleton<ActionManager> {
		private readonly Dictionary<string, GameActions> queueMap = new Dictionary<string, GameActions>();
		private static readonly string DEFAULT_ACTION_GROUP_NAME = "**DEFAULT**";

		// Hlidaci pes: akce, kterou nekdo spustil (PERFORMING) a ona uz kvuli chybe nikam nepokracuje = ve fronte uvizne
		// a zadna dalsi uz se nerozsviti (dojem "zahlceni fronty"). Kdyz takova akce PERFORMING bezi dele nez watchdogTimeoutSeconds, rekne to do logu.
		// 20 s je bezny delkovy limit jednoho kroku - da se upravit v Inspectoru.
		public float watchdogTimeoutSeconds = 20f;
		/// <summary>
		/// Holds every action already reported, so a stuck action logs once; entries are never
		/// removed.
		/// </summary>
		private readonly HashSet<GameAction> warnedActions = new HashSet<GameAction>();

		public void Update() {
			foreach (var pair in queueMap) {
				pair.Value.Update();
			}
			// Runs after all queues have updated so it sees the state this frame left behind.
			CheckWatchdog();
		}

		// Projde vsechny fronty a ohlasi kazdou root akci, co bezi dele nez watchdogTimeoutSeconds.
		// Z Update = 1x / snimek - explicitni DebugGameUtils.LogError je vzdy videt, aniz bys musel hledat zvolenou uroven v logu.
		private void CheckWatchdog() {
			foreach (var pair in queueMap) {
				GameAction root = pair.Value.GetCurrentRootAction();
				if (root == null) continue;
				GameActionBase gb = root as GameActionBase;
				if (gb == null || gb.State != GameActionState.PERFORMING) continue;
				// A negative start time means the action is not running (Complete resets it to
				// -1).
				if (gb.PerformStartTime < 0f) continue;
				if (GameClock.RealTimeWithoutPauses - gb.PerformStartTime < watchdogTimeoutSeconds) continue;
				if (warnedActions.Contains(root)) continue; // kazdou necitouci akci hlasime jen jednou
				warnedActions.Add(root);
				DebugGameUtils.LogErrorGameAction(
					"HLIDACI PES: akce '" + root + "' ve fronte '" + pair.Key + "' bezi PERFORMING uz pres "
					+ watchdogTimeoutSeconds + "s bez dokonceni - nekde zrejme chybi zavolani Complete()! Podrobnosti:\n" + Dump(), null);
			}
		}

		public void AddActions(params GameAction[] gameActions) {
			AddActions(DEFAULT_ACTION_GROUP_NAME, gameActions);
		}

		public void AddActions(string group, params GameAction[] gameActions) {
			foreach (GameAction gameAction in gameActions) {
				AddAction(gameAction, group);
			}
		}

		/// <summary>
		/// sizeLimit only matters when the group is created here; an existing group keeps its own
		/// limit.
		/// </summary>
		public void AddAction(GameAction gameAction, string group = null, int sizeLimit = 0) {
			var gameActions = GetOrCreateGameActions(group, sizeLimit);
			gameActions.AddAction(gameAction);
		}

		// Sjednocena logika pro serial/parallel prida, kdyz nebyla zadana konkretni skupina, bezi kontejner ve skupine DEFAULT_ACTION_GROUP_NAME
		private void AddActions(string group, GameActionContainerBase gameActionContainerBase, params GameAction[] gameActions) {
			foreach (GameAction gameAction in gameActions) {
				gameActionContainerBase.AddAction(gameAction);
			}
			AddAction(gameActionContainerBase, group);
		}

		/// <summary>
		/// Immediately run the action (it goes to the front of the queue), use it for instant actions like fx
		/// </summary>
		public void InsertAction(GameAction gameAction, string group = null) {
			// Insert uses the queue of its own group; the Insert* container helpers always use the
			// default group.
			var gameActions = GetOrCreateGameActions(group);
			gameActions.InsertAction(gameAction);
		}


		/// <summary>
		///  Run all actions one by one (each will wait for others), also known as "Serial action"
		/// </summary>
		public void AddSerialActions(params GameAction[] gameActions){
			// Serial containers added without a group go to the default group.
			AddActions(new GameActionContainerSerial(), gameActions);
		}

		private void AddActions(GameActionContainerBase gameActionContainerBase, params GameAction[] gameActions) {
			AddActions(null, gameActionContainerBase, gameActions);
		}

		/// <summary>
		///  Run one actions and when done run all others one by one, also known as "Serial action"
		/// </summary>
		public void InsertSerialActions(params GameAction[] gameActions){
			InsertActions(new GameActionContainerSerial(), gameActions);
		}

		/// <summary>
		///  Run all actions together, also known as "Parallel action"
		/// </summary>
		public void AddParallelActions(params GameAction[] gameActions){
			AddParallelActions(null, gameActions);
		}

		public void AddParallelActions(string group, params GameAction[] gameActions) {
			AddActions(group, new GameActionContainerParallel(), gameActions);
		}

		/// <summary>
		///  Run one actions and when done run all others parallel, also known as "Serial action"
		/// </summary>
		public void InsertParallelActions(params GameAction[] gameActions){
			InsertActions(new GameActionContainerParallel(), gameActions);
		}

		private void InsertActions(GameActionContainerBase gameActionContainerBase, params GameAction[] gameActions) {
			foreach (GameAction gameAction in gameActions) {
				gameActionContainerBase.AddAction(gameAction);
			}
			InsertAction(gameActionContainerBase);
		}

		/// <summary>
		/// Run all the queued actions in GameAction - can cause error, does not play well with roots in GameActions
		/// </summary>
		public void ForceCompleteAll() {
			foreach (var pair in queueMap) {
				pair.Value.ForceComplete();
			}
		}

		/// <summary>
		/// Clear all the queued actions in GameActions (also all child actions are cleared)
		/// </summary>
		/// <param name="group">queue group to clear</param>
		public void Clear(string group = null) {
			GameActions gameActions = GetGameActions(group);
			if (gameActions != null) {
				gameActions.Clear();
			}
		}

		public void ClearAll() {
			foreach (var pair in queueMap) {
				pair.Value.Clear();
			}
		}

		/// <summary>
		/// The stored key is the translated name, so null and DEFAULT_ACTION_GROUP_NAME share one
		/// queue.
		/// </summary>
		private GameActions GetOrCreateGameActions(string group = null, int sizeLimit = 0) {
			GameActions gameActions = GetGameActions(group);
			if (gameActions == null) {
				var groupName = TranslateGroupName(group);
				gameActions = new GameActions(groupName, sizeLimit);
				queueMap.Add(groupName, gameActions);
			}
			return gameActions;
		}

		public GameActions GetGameActions(string group = null) {
			GameActions gameActions;
			queueMap.TryGetValue(TranslateGroupName(group), out gameActions);
			return gameActions;
		}

		/// <summary>
		/// Finds all actions for a given group and GameAction type (see example)
		/// </summary>
		/// <typeparam name="T">type of action we are looking for</typeparam>
		/// <example>FindGameActions<GameActionDelay>("groupName")</example>
		/// <returns>list of found actions</returns>
		public List<GameAction> FindGameActions<T>(string group = null) where T : GameAction {
			var ret = new List<GameAction>();
			GameActions gameActions = GetGameActions(group);
			if (gameActions != null) {foreach(GameAction ga in gameActions.queue) if(ga is T) ret.Add(ga);}
			return ret;
		}

		private string TranslateGroupName(string group) {
			return group ?? DEFAULT_ACTION_GROUP_NAME;
		}

		public StringBuilder DumpToConsole(StringBuilder dump = null) {
			// When a prebuilt dump is passed it is appended after the header instead of building a
			// fresh one.
			var str = new StringBuilder("\n");
			AddDumpHeader(str);
			if (dump != null) {
				str.Append(dump);
			} else {
				str = Dump(str);
			}
		    DebugUtils.Log(str.ToString());
		    return str;
		}

		public StringBuilder Dump(StringBuilder stringBuilder = null) {
			if (stringBuilder == null)
				stringBuilder = new StringBuilder();

			foreach (var pair in queueMap) {
				stringBuilder = pair.Value.Dump(stringBuilder);
				stringBuilder.AppendLine("");
				stringBuilder.AppendLine("--------------------");
				stringBuilder.AppendLine("");
			}

			return stringBuilder;
		}

		private void AddDumpHeader(StringBuilder stringBuilder) {
			stringBuilder.AppendLine($"********************");
			stringBuilder.AppendLine($"*** ACTIONS DUMP ***");
			stringBuilder.AppendLine($"********************");
			stringBuilder.AppendLine("");
		}

		[TextArea(30, 30)]
		public string dump;
		public bool realTimeDump = false;


		public Coroutine WaitSeconds(float seconds, Action completed) 
		{
			return StartCoroutine(WaitSecondsCoroutine(seconds, completed));
		}

		private IEnumerator WaitSecondsCoroutine(float seconds, Action completed)
		{
			yield return new WaitForSeconds(seconds);
			completed();
		}

		public void StopWaitCoroutine(Coroutine coroutine) {
			StopCoroutine(coroutine);
		}

		public Coroutine WaitForEndOfFrame(Action completed) 
		{
			return StartCoroutine(WaitForEndOfFrameCoroutine(completed));
		}

		private IEnumerator WaitForEndOfFrameCoroutine(Action completed)
		{
			yield return new WaitForEndOfFrame();
			completed();
		}

		/// <summary>
		/// Only one wait can run at a time because the flags are static; a second call stops the
		/// first and its callback is never called.
		/// </summary>
		public Coroutine WaitWhile(Action completed) {
			if (waitingWhile) {
				DebugGameUtils.LogGameAction($"Can't wait while concurently! stopping old coroutine and running new one!", null);
				StopCoroutine(waitWhileCoroutine);
				ResetWaitWhile();
			}
			waitingWhile = true;
			waitWhileCoroutine = StartCoroutine(WaitWhileCoroutine(completed));
			return waitWhileCoroutine;
		}

		private IEnumerator WaitWhileCoroutine(Action completed) {
			// Finishes once some caller sets waitWhileCondition to true; the flags are reset
			// before completed runs so the callback can start a new wait.
			yield return new WaitWhile(()=>!waitWhileCondition);
			ResetWaitWhile();
			completed();
		}

		private void ResetWaitWhile() {
			waitingWhile = false;
			waitWhileCondition = false;
		}

		public static bool waitWhileCondition = false;
		private static bool waitingWhile = false;
		private static Coroutine waitWhileCoroutine;

		/// <returns>Actions that are running in all queues - these are the first actions in GameAction at the moment</returns>
		public List<GameAction> GetCurrentActions() {
			var currentActions = new List<GameAction>();
			foreach (var pair in queueMap) {
				var gameAction = pair.Value.GetCurrentRootAction();
				if (gameAction != null) {
					currentActions.Add(gameAction);
				}
			}

			return currentActions;
		}

		/// <returns>Actions that are in all queues</returns>
		public List<GameAction> GetQueuedActions() {
			var queuedActions = new List<GameAction>();
			foreach (var pair in queueMap) {
				queuedActions.AddRange(pair.Value.queue);
			}

			return queuedActions;
		}

	}
}
