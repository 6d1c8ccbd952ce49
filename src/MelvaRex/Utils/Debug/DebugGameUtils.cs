/*
 * Static helpers that put a subsystem tag in front of a message and forward it to DebugUtils' Log,
 * LogWarning or LogError. Each subsystem has one wrapper per level. Some build the tag in a
 * private helper, while others repeat a literal in each method. Where an error variant takes an
 * Exception, it is handed on to DebugUtils.LogError beside the tagged text.
 */
using System;
using MelvaRex.Utils.Actions.Common;

namespace MelvaRex.Utils.Debug {
    public static class DebugGameUtils {
        #region GAMEACTION

        /// <summary>
        /// Example: LogGameAction("Execute", a), where a's runtime type is Foo, logs
        /// "ActionManager.Execute (Foo)". With no action it logs only "ActionManager.Execute".
        /// </summary>
        public static void LogGameAction(string msg, GameAction gameAction = null) {
            DebugUtils.Log(CreateGameActionMessage(msg, gameAction));
        }

        public static void LogErrorGameAction(string msg, GameAction gameAction = null) {
            DebugUtils.LogError(CreateGameActionMessage(msg, gameAction));
        }

        public static void LogWarningGameAction(string msg, GameAction gameAction = null) {
            DebugUtils.LogWarning(CreateGameActionMessage(msg, gameAction));
        }

        static string CreateGameActionMessage(string msg, GameAction gameAction = null) {
            // GetType gives the runtime type, so a subclass passed as GameAction appears under its
            // own name.
            return "ActionManager." + msg + (gameAction != null ? " (" + gameAction.GetType().Name + ")" : "");
        }
#endregion

        /// <summary>
        /// T only supplies its type name: LogResources&lt;Sprite&gt;("load", "ui/icon") logs
        /// "ResourcesManager.GetObject&lt;Sprite&gt; load pathName: ui/icon".
        /// </summary>
        public static void LogResources<T>(string action, string pathName) {
            DebugUtils.Log("ResourcesManager.GetObject<" + typeof(T).Name + "> " + action + " pathName: " + pathName);
        }

        public static void LogErrorResources<T>(string action, string pathName) {
            DebugUtils.LogError("ResourcesManager.GetObject<" + typeof(T).Name + "> " + action + " pathName: " + pathName);
        }

        #region NETWORK

        /// <summary>
        /// Prepends "NetworkManager.", a tag distinct from the "UnityNetwork." tag used by the
        /// LogUnityNetwork group.
        /// </summary>
        public static void LogNetwork(string msg) {
            DebugUtils.Log(GetNetworkMsg(msg));
        }

        public static void LogErrorNetwork(string msg) {
            DebugUtils.LogError(GetNetworkMsg(msg));
        }

        public static void LogWarningNetwork(string msg) {
            DebugUtils.LogWarning(GetNetworkMsg(msg));
        }

        static string GetNetworkMsg(string msg) {
            return "NetworkManager." + msg;
        }

        public static void LogUnityNetwork(string msg) {
            DebugUtils.Log(GetUnityNetworkMsg(msg));
        }

        public static void LogWarningUnityNetwork(string msg) {
            DebugUtils.LogWarning(GetUnityNetworkMsg(msg));
        }

        public static void LogErrorUnityNetwork(string msg) {
            DebugUtils.LogError(GetUnityNetworkMsg(msg));
        }

        static string GetUnityNetworkMsg(string msg) {
            return "UnityNetwork." + msg;
        }


        #endregion

        #region TIME


        /// <summary>
        /// Static but not readonly, so assigning it changes the tag for every later LogTime and
        /// LogErrorTime call. TimeManager reports failed scheduled actions through LogErrorTime.
        /// </summary>
        static string TIME_PREFIX = "*** TIME *** ";

        public static void LogTime(string msg) {
            DebugUtils.Log(TIME_PREFIX + msg);
        }

        /// <summary>
        /// The optional exception goes to DebugUtils.LogError as its second argument, next to the
        /// tagged message.
        /// </summary>
        public static void LogErrorTime(string msg, Exception e = null) {
            DebugUtils.LogError(TIME_PREFIX + msg, e);
        }

        #endregion

        #region ANALYTICS
        /// <summary>
        /// The analytics tag is repeated as a literal in all three methods, so changing it means
        /// editing each one. The same holds for the screen, sound, dialog, Facebook, push,
        /// persistence and replay groups.
        /// </summary>
        public static void LogAnalytics(string msg) {
            DebugUtils.Log("*** ANALYTICS *** " + msg);
        }

        public static void LogErrorAnalytics(string msg, Exception e = null) {
            DebugUtils.LogError("*** ANALYTICS *** " + msg, e);
        }

        public static void LogWarningAnalytics(string msg) {
            DebugUtils.LogWarning("*** ANALYTICS *** " + msg);
        }

        #endregion

        #region SCREEN

        public static void LogScreen(string msg) {
            DebugUtils.Log("<<< SCREEN >>> " + msg);
        }

        public static void LogErrorScreen(string msg, Exception e = null) {
            DebugUtils.LogError("<<< SCREEN >>> " + msg, e);
        }

        public static void LogWarningScreen(string msg) {
            DebugUtils.LogWarning("<<< SCREEN >>> " + msg);
        }
        #endregion

        #region SOUND

        public static void LogSound(string msg) {
            DebugUtils.Log("||| SOUND ||| " + msg);
        }

        public static void LogErrorSound(string msg, Exception e = null) {
            DebugUtils.LogError("||| SOUND ||| " + msg, e);
        }

        public static void LogWarningSound(string msg) {
            DebugUtils.LogWarning("||| SOUND ||| " + msg);
        }
        #endregion

        #region DIALOG

        public static void LogDialog(string msg) {
            DebugUtils.Log("--- DIALOG --- " + msg);
        }

        public static void LogErrorDialog(string msg, Exception e = null) {
            DebugUtils.LogError("--- DIALOG --- " + msg, e);
        }

        public static void LogWarningDialog(string msg) {
            DebugUtils.LogWarning("--- DIALOG --- " + msg);
        }
        #endregion

        #region FACEBOOK

        public static void LogFB(string msg) {
            DebugUtils.Log("// FB " + msg);
        }

        public static void LogErrorFB(string msg, Exception e = null) {
            DebugUtils.LogError("// FB " + msg, e);
        }

        public static void LogWarningFB(string msg) {
            DebugUtils.LogWarning("// FB " + msg);
        }
        #endregion

        #region PUSH_NOTIFICATION
        public static void LogPush(string msg) {
            DebugUtils.Log("xxx PUSH NOTIFICATION " + msg);
        }

        public static void LogErrorPush(string msg, Exception e = null) {
            DebugUtils.LogError("xxx PUSH NOTIFICATION " + msg, e);
        }

        public static void LogWarningPush(string msg) {
            DebugUtils.LogWarning("xxx PUSH NOTIFICATION " + msg);
        }
        #endregion

        #region PERSISTENCE
        public static void LogPersistence(string msg) {
            DebugUtils.Log("yyy Persistence " + msg);
        }

        public static void LogErrorPersistence(string msg, Exception e = null) {
            DebugUtils.LogError("yyy Persistence " + msg, e);
        }

        public static void LogWarningPersistence(string msg) {
            DebugUtils.LogWarning("yyy Persistence " + msg);
        }
        #endregion

        #region REPLAY
        public static void LogReplay(string msg) {
            DebugUtils.Log("### REPLAY ### " + msg);
        }

        public static void LogErrorReplay(string msg, Exception e = null) {
            DebugUtils.LogError("### REPLAY ### " + msg, e);
        }

        public static void LogWarningReplay(string msg) {
            DebugUtils.LogWarning("### REPLAY ### " + msg);
        }
        #endregion

        #region ADMOB
        /// <summary>
        /// Like the game-action, resource and network groups, the AdMob error variant takes no
        /// Exception, so only the message text reaches DebugUtils.LogError.
        /// </summary>
        public static void LogAdMob(string msg) {
            DebugUtils.Log(CreateAdMobMessage(msg));
        }

        public static void LogErrorAdMob(string msg) {
            DebugUtils.LogError(CreateAdMobMessage(msg));
        }

        public static void LogWarningAdMob(string msg) {
            DebugUtils.LogWarning(CreateAdMobMessage(msg));
        }

        /// <summary>
        /// Example: "Loaded" becomes "[[AdMob]].Loaded".
        /// </summary>
        static string CreateAdMobMessage(string msg) {
            return "[[AdMob]]." + msg;
        }
        #endregion
    }
}
