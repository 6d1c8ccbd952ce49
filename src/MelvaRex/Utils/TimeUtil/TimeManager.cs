/*
 * Keeps a cached client clock that advances in ticks and runs deferred callbacks once their due
 * time has passed. Update checks wall-clock time each frame; after more than tickSeconds it
 * refreshes clientTime, raises the static OnTickEvent, then removes and runs every due batch.
 * Batches sit in a two-level map from group name (null mapped to a default key) to id to
 * ScheduledActions, so adding under an existing id appends to that batch. A seconds offset
 * converts server timestamps into client times for scheduling, and the Dump methods render the map
 * as indented text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MelvaRex.Utils.Debug;
using MelvaRex.Utils.TimeUtil.Common;
using UnityEngine;

namespace MelvaRex.Utils.TimeUtil {

    public class TimeManager : Singleton<TimeManager> {

        /// <summary>
        /// Server time minus client time, in seconds; positive means the server is ahead. This
        /// serialized value holds until UpdateServerTime replaces it.
        /// </summary>
        [SerializeField] double serverTimeDeltaSeconds = 15;
        [SerializeField] string dateTimeFormat = "dd.MM.yyyy HH:mm:ss";
        /// <summary>
        /// Update needs strictly more than this many seconds since the last tick. With 1 at 60
        /// frames per second, ticks land about 1.017 s apart, and a batch can run up to roughly one
        /// tick after its due time.
        /// </summary>
        [SerializeField] double tickSeconds = 1;

        [SerializeField] string clientDateTime;
        [SerializeField] string serverDateTime;

        [TextArea(30, 30)] public string dump;
        public bool realTimeDump;

        DateTime lastUpdateTime = DateTime.Now;
        /// <summary>
        /// Refreshed only on ticks and in UpdateServerTime, so GetClientTime and due checks can
        /// trail DateTime.Now by up to about one tick.
        /// </summary>
        DateTime clientTime = DateTime.Now;
        DateTime serverTime = DateTime.Now;

        static string DEFAULT_ACTION_GROUP_NAME = "**DEFAULT**";

        /// <summary>
        /// The outer key is the translated group name and the inner key is the batch id. Groups are
        /// created on demand and are never removed, only emptied.
        /// </summary>
        readonly Dictionary<string, Dictionary<string, ScheduledActions>> scheduledActionsGroupsMap = new Dictionary<string, Dictionary<string, ScheduledActions>>();

        //**********************************************************************
        // ON TICK
        //**********************************************************************
        public delegate void OnTickDelegate();

        /// <summary>
        /// Static, so subscribers stay attached independent of any instance. It fires once per
        /// tick, before due batches run.
        /// </summary>
        public static event OnTickDelegate OnTickEvent;

        //**********************************************************************
        // HOOKS
        //**********************************************************************

        /**
         * Metoda naslijedjena iz MonoBehaviour objekta.
         * Servira za action queue i timer.
         * 
         * @see MonoBehaviour
         */
        public void Update() {
        
            if (System.DateTime.Now.Subtract(lastUpdateTime).TotalSeconds > tickSeconds) {
                // Resets to the current time rather than adding tickSeconds, so each interval is
                // measured from the frame that ticked.
                lastUpdateTime = System.DateTime.Now;
                UpdateTimes();

                if (OnTickEvent != null) {
                    OnTickEvent();
                }

                CheckScheduledActions();
            }
        }

        //**********************************************************************
        // SCHEDULED ACTIONS
        //**********************************************************************
        void CheckScheduledActions() {
            // The ToList snapshot lets a callback add a new group without breaking this loop.
            // Within a group, due ids are collected first and removed after the scan, because
            // removing from a Dictionary while enumerating it throws.
            foreach (KeyValuePair<string, Dictionary<string, ScheduledActions>> entryGroup in scheduledActionsGroupsMap.ToList()) {
                Dictionary<string, ScheduledActions> actionsMap = entryGroup.Value;
                List<string> actionsToBeRemoved = new List<string>();
                List<ScheduledActions> actionsForPerform = new List<ScheduledActions>();
                foreach (KeyValuePair<string, ScheduledActions> entryAction in actionsMap) {
                    DateTime actionTime = entryAction.Value.time;
                    // Due means at or past: a batch whose time equals this tick's clientTime runs
                    // on this tick.
                    if (clientTime.CompareTo(actionTime) >= 0) {
                        actionsForPerform.Add(entryAction.Value);
                        actionsToBeRemoved.Add(entryAction.Key);
                    }
                }
                // Batches leave the map before they run, so a callback can schedule the same id
                // again, even through AddUniqueScheduledAction, and get a fresh batch.
                foreach (string key in actionsToBeRemoved) {
                    actionsMap.Remove(key);
                }

                foreach (ScheduledActions scheduledActions in actionsForPerform) {
                    // A failing batch is logged and later batches still run, but the remaining
                    // actions inside the failing batch are skipped.
                    try {
                        scheduledActions.Perform();
                    } catch (Exception e) {
                        DebugGameUtils.LogErrorTime("Failed to perform scheduled actions " + scheduledActions, e);
                    }
                }
            }
        }

        void UpdateTimes() {
            clientTime = DateTime.Now;
        }

        //**********************************************************************
        // SERVER
        //**********************************************************************

        public DateTime GetServerTime(DateTime clientTime) {
            // Adds the offset: with a delta of 15, a client time of 10:00:00 maps to 10:00:15.
            return ComputeServerTime(clientTime, serverTimeDeltaSeconds);
        }

        public void UpdateServerTime(DateTime serverTime) {
            // MinValue and MaxValue are refused and leave the existing offset untouched.
            if (serverTime == DateTime.MinValue || serverTime == DateTime.MaxValue) {
                DebugGameUtils.LogErrorTime("UpdateServerTime refused for serverTime " + serverTime.ToString(dateTimeFormat));
                return;
            }
            // Example: a server time of 10:00:30 received when the local clock reads 10:00:00
            // gives a delta of 30. clientTime is then refreshed at once instead of at the next
            // tick.
            serverTimeDeltaSeconds = ComputeServerTimeDeltaSeconds(DateTime.Now, serverTime);
            UpdateTimes();
        }

        #region compute

        static DateTime ComputeServerTime(DateTime clientTime, double serverTimeDeltaSeconds) {
            return clientTime.AddSeconds(serverTimeDeltaSeconds);
        }

        static double ComputeServerTimeDeltaSeconds(DateTime clientTime, DateTime serverTime) {
            return serverTime.Subtract(clientTime).TotalSeconds;
        }
        #endregion

        //**********************************************************************
        // SCHEDULED ACTION
        //**********************************************************************

        public bool IsScheduled(string id, string group = null) {
            return GetScheduledActions(id, group) != null;
        }

        public DateTime ToClientTime(DateTime serverTime) {
            // Inverse of GetServerTime: with a delta of 30, a server time of 10:00:30 becomes
            // client 10:00:00.
            return serverTime.AddSeconds(-serverTimeDeltaSeconds);
        }

        public void AddUniqueScheduledServerAction(string id, DateTime serverTime, Action action, string group = null, string name = null) {
            try {
                DateTime time = ToClientTime(serverTime);
                AddUniqueScheduledAction(id, time, action, group, name);
            } catch (System.Exception e) {
                // Exceptions, such as AddSeconds going outside the DateTime range, are logged
                // through DebugUtils.LogException instead of reaching the caller.
                DebugUtils.LogException(e.Message + "\nid: " + id + "\nserverTime: " + serverTime + "\nname: " + name + "\naction: " + action);
            }
        }



        public void AddUniqueScheduledAction(string id, DateTime time, Action action, string group = null, string name = null) {
            // If the id already exists in the group, the new action and its time are dropped
            // entirely.
            if (GetScheduledActions(id, group) == null) {
                AddScheduledAction(id, time, action, group, name);
            }
        }

        /// <summary>
        /// If the id already exists, the action joins that batch and the passed time is ignored, so
        /// the batch keeps its original due time.
        /// </summary>
        public void AddScheduledAction(string id, DateTime time, Action action, string group = null, string name = null) {
            ScheduledActions scheduledActions = GetScheduledActions(id, group);
            AddScheduledAction(scheduledActions, id, time, action, group, name);
        }

        public void RemoveScheduledAction(string id, string group = null) {
            // Does nothing when the id is absent; a group left empty stays in the outer map.
            if (GetScheduledActions(id, group) != null) {
                GetScheduledActionsMap(group).Remove(id);
            }
        }

        #region helper

        void AddScheduledAction(ScheduledActions scheduledActions, string id, DateTime time, Action action, string group = null, string name = null) {
            DebugGameUtils.LogTime("AddScheduledAction " + name + "(" + id + "), time=" + time + ", group " + TranslateGroupName(group));
            if (scheduledActions == null) {
                Dictionary<string, ScheduledActions> actionsMap = GetScheduledActionsMap(group);
                // Groups are keyed by the translated name, so null and "**DEFAULT**" address the
                // same group.
                if (actionsMap == null) {
                    actionsMap = new Dictionary<string, ScheduledActions>();
                    scheduledActionsGroupsMap.Add(TranslateGroupName(group), actionsMap);
                }
                scheduledActions = new ScheduledActions(time, action, name);
                actionsMap.Add(id, scheduledActions);
            } else {
                scheduledActions.Add(action, name);
            }
        }

        Dictionary<string, ScheduledActions> GetScheduledActionsMap(string group = null) {
            Dictionary<string, ScheduledActions> actionsMap;
            // TryGetValue leaves the out value null when the group is missing, so callers must
            // handle null.
            scheduledActionsGroupsMap.TryGetValue(TranslateGroupName(group), out actionsMap);
            return actionsMap;
        }

        ScheduledActions GetScheduledActions(string id, string group = null) {
            Dictionary<string, ScheduledActions> actionsMap = GetScheduledActionsMap(group);
            ScheduledActions actions = null;
            if (actionsMap != null) {
                actionsMap.TryGetValue(id, out actions);
            }
            return actions;
        }

        string TranslateGroupName(string group) {
            return group ?? DEFAULT_ACTION_GROUP_NAME;
        }
        #endregion

        #region CLIENT_TIME

        public DateTime GetClientTime() {
            return clientTime;
        }

        #endregion

        //**********************************************************************
        //DUMP
        //**********************************************************************
        #region DUMP
        public StringBuilder Dump(StringBuilder stringBuilder = null) {
            // Appends to a caller-supplied builder when one is given, so a dump can follow other
            // text.
            if (stringBuilder == null) {
                stringBuilder = new StringBuilder();
            }
            stringBuilder.AppendLine("groups (" + scheduledActionsGroupsMap.Count + "), actions (" + GetAllActionsCount() + "):");
            stringBuilder.AppendLine("");
            if (scheduledActionsGroupsMap.Count > 0) {
                foreach (KeyValuePair<string, Dictionary<string, ScheduledActions>> entryGroup in scheduledActionsGroupsMap) {
                    DumpGroup(stringBuilder, entryGroup, "");
                }
            } else {
                stringBuilder.AppendLine("EMPTY");
            }
            return stringBuilder;
        }

        public void DumpToConsole(StringBuilder dump = null) {
            StringBuilder stringBuilder = new StringBuilder("\n");

            AddDumpHeader(stringBuilder);
            // A precomputed dump is appended as-is after the header instead of being rebuilt from
            // the current map.
            if (dump != null) {
                stringBuilder.Append(dump);
            } else {
                Dump(stringBuilder);
            }

            DebugUtils.Log(stringBuilder.ToString());
        }

        void AddDumpHeader(StringBuilder stringBuilder) {
            stringBuilder.AppendLine("******************************");
            stringBuilder.AppendLine("*** SCHEDULED ACTIONS DUMP ***");
            stringBuilder.AppendLine("******************************");
            stringBuilder.AppendLine("");
        }

        int GetAllActionsCount() {
            int count = 0;
            foreach (KeyValuePair<string, Dictionary<string, ScheduledActions>> entryGroup in scheduledActionsGroupsMap) {
                count += GetActionsCount(entryGroup.Key);
            }
            return count;
        }

        int GetActionsCount(string group = null) {
            int count = 0;
            // Sums individual actions across all batches in the group. A group name with no map
            // makes this foreach throw, so callers here pass only existing keys.
            foreach (KeyValuePair<string, ScheduledActions> entryAction in GetScheduledActionsMap(group)) {
                count += entryAction.Value.Count;
            }
            return count;
        }

        void DumpGroup(StringBuilder stringBuilder, KeyValuePair<string, Dictionary<string, ScheduledActions>> entryGroup, string indent) {
            string text = indent + "GROUP " + entryGroup.Key + " (" + GetActionsCount(entryGroup.Key) + "):";
            stringBuilder.AppendLine(text);
            if (entryGroup.Value.Count > 0) {
                foreach (KeyValuePair<string, ScheduledActions> entryAction in entryGroup.Value) {
                    // Each nesting level adds "__" to the indent: groups get none, batches "__",
                    // actions "____".
                    DumpScheduledActions(stringBuilder, entryAction, indent + "__");
                }
            } else {
                stringBuilder.AppendLine(indent + "EMPTY");
            }
            stringBuilder.AppendLine("");
        }

        void DumpScheduledActions(StringBuilder stringBuilder, KeyValuePair<string, ScheduledActions> entryActions, string indent) {
            string text = indent + "SCHEDULED ACTION " + entryActions.Key + " [" + entryActions.Value.time + "] (" + entryActions.Value.GetActions().Count + "):";
            stringBuilder.AppendLine(text);
            if (entryActions.Value.GetActions().Count > 0) {
                foreach (ScheduledAction scheduledAction in entryActions.Value.GetActions()) {
                    DumpAction(stringBuilder, scheduledAction, indent + "__");
                }
            } else {
                stringBuilder.AppendLine(indent + "EMPTY");
            }
        }

        void DumpAction(StringBuilder stringBuilder, ScheduledAction scheduledAction, string indent) {
            string text = indent + "ACTION " + scheduledAction;
            stringBuilder.AppendLine(text);
        }
        #endregion

        public void ClearAll() {
            foreach (KeyValuePair<string, Dictionary<string, ScheduledActions>> entryGroup in scheduledActionsGroupsMap) {
                // Empties every group but keeps the group keys, so Dump still lists each group
                // with EMPTY.
                entryGroup.Value.Clear();
            }
        }

        public void Clear(string group = null) {
            foreach (KeyValuePair<string, Dictionary<string, ScheduledActions>> entryGroup in scheduledActionsGroupsMap) {
                // Compares each key to the translated name, so null clears the default group and
                // an unknown name clears nothing.
                if (entryGroup.Key.Equals(TranslateGroupName(group))) {
                    entryGroup.Value.Clear();
                }
            }
        }
    }
}
