using System;
using MelvaRex.Utils.Actions.Common;

namespace MelvaRex.Utils.Debug {
    using Debug = MelvaRex.Utils.Debug.DebugUtils;

    /// <summary>
    /// Static log helpers that prefix each message with a subsystem tag so entries can be filtered
    /// by text.
    /// </summary>
    public static class DebugGameUtils {
        #region GAMEACTION

        public static void LogGameAction(string msg, GameAction gameAction = null) {
            Debug.Log(CreateGameActionMessage(msg, gameAction));
        }

        public static void LogErrorGameAction(string msg, GameAction gameAction = null) {
            Debug.LogError(CreateGameActionMessage(msg, gameAction));
        }

        public static void LogWarningGameAction(string msg, GameAction gameAction = null) {
            Debug.LogWarning(CreateGameActionMessage(msg, gameAction));
        }

        static string CreateGameActionMessage(string msg, GameAction gameAction = null) {
            // Appends only the runtime type name of the action, not its state.
            return "ActionManager." + msg + (gameAction != null ? " (" + gameAction.GetType().Name + ")" : "");
        }
#endregion

        /// <summary>
        /// The type argument only names T in the message; nothing is loaded.
        /// </summary>
        public static void LogResources<T>(string action, string pathName) {
            Debug.Log("ResourcesManager.GetObject<" + typeof(T).Name + "> " + action + " pathName: " + pathName);
        }

        public static void LogErrorResources<T>(string action, string pathName) {
            Debug.LogError("ResourcesManager.GetObject<" + typeof(T).Name + "> " + action + " pathName: " + pathName);
        }

        #region NETWORK

        public static void LogNetwork(string msg) {
            Debug.Log(GetNetworkMsg(msg));
        }

        public static void LogErrorNetwork(string msg) {
            Debug.LogError(GetNetworkMsg(msg));
        }

        public static void LogWarningNetwork(string msg) {
            Debug.LogWarning(GetNetworkMsg(msg));
        }

        static string GetNetworkMsg(string msg) {
            return "NetworkManager." + msg;
        }

        public static void LogUnityNetwork(string msg) {
            Debug.Log(GetUnityNetworkMsg(msg));
        }

        public static void LogWarningUnityNetwork(string msg) {
            Debug.LogWarning(GetUnityNetworkMsg(msg));
        }

        public static void LogErrorUnityNetwork(string msg) {
            Debug.LogError(GetUnityNetworkMsg(msg));
        }

        static string GetUnityNetworkMsg(string msg) {
            return "UnityNetwork." + msg;
        }


        #endregion

        #region TIME


        /// <summary>
        /// Shared prefix for all time-related messages from TimeManager.
        /// </summary>
        static string TIME_PREFIX = "*** TIME *** ";

        public static void LogTime(string msg) {
            Debug.Log(TIME_PREFIX + msg);
        }

        public static void LogErrorTime(string msg, Exception e = null) {
            // The exception is passed on alongside the message; a null exception is the default
            // when only text is logged.
            Debug.LogError(TIME_PREFIX + msg, e);
        }

        #endregion

        #region ANALYTICS
        public static void LogAnalytics(string msg) {
            Debug.Log("*** ANALYTICS *** " + msg);
        }

        public static void LogErrorAnalytics(string msg, Exception e = null) {
            Debug.LogError("*** ANALYTICS *** " + msg, e);
        }

        public static void LogWarningAnalytics(string msg) {
            Debug.LogWarning("*** ANALYTICS *** " + msg);
        }

        #endregion

        #region SCREEN

        public static void LogScreen(string msg) {
            Debug.Log("<<< SCREEN >>> " + msg);
        }

        public static void LogErrorScreen(string msg, Exception e = null) {
            Debug.LogError("<<< SCREEN >>> " + msg, e);
        }

        public static void LogWarningScreen(string msg) {
            Debug.LogWarning("<<< SCREEN >>> " + msg);
        }
        #endregion

        #region SOUND

        public static void LogSound(string msg) {
            Debug.Log("||| SOUND ||| " + msg);
        }

        public static void LogErrorSound(string msg, Exception e = null) {
            Debug.LogError("||| SOUND ||| " + msg, e);
        }

        public static void LogWarningSound(string msg) {
            Debug.LogWarning("||| SOUND ||| " + msg);
        }
        #endregion

        #region DIALOG

        public static void LogDialog(string msg) {
            Debug.Log("--- DIALOG --- " + msg);
        }

        public static void LogErrorDialog(string msg, Exception e = null) {
            Debug.LogError("--- DIALOG --- " + msg, e);
        }

        public static void LogWarningDialog(string msg) {
            Debug.LogWarning("--- DIALOG --- " + msg);
        }
        #endregion

        #region FACEBOOK

        public static void LogFB(string msg) {
            // Tag chosen per subsystem; prefixes are plain text and must stay stable if logs are
            // filtered on them.
            Debug.Log("// FB " + msg);
        }

        public static void LogErrorFB(string msg, Exception e = null) {
            Debug.LogError("// FB " + msg, e);
        }

        public static void LogWarningFB(string msg) {
            Debug.LogWarning("// FB " + msg);
        }
        #endregion

        #region PUSH_NOTIFICATION
        public static void LogPush(string msg) {
            Debug.Log("xxx PUSH NOTIFICATION " + msg);
        }

        public static void LogErrorPush(string msg, Exception e = null) {
            Debug.LogError("xxx PUSH NOTIFICATION " + msg, e);
        }

        public static void LogWarningPush(string msg) {
            Debug.LogWarning("xxx PUSH NOTIFICATION " + msg);
        }
        #endregion

        #region PERSISTENCE
        public static void LogPersistence(string msg) {
            Debug.Log("yyy Persistence " + msg);
        }

        public static void LogErrorPersistence(string msg, Exception e = null) {
            Debug.LogError("yyy Persistence " + msg, e);
        }

        public static void LogWarningPersistence(string msg) {
            Debug.LogWarning("yyy Persistence " + msg);
        }
        #endregion

        #region REPLAY
        public static void LogReplay(string msg) {
            Debug.Log("### REPLAY ### " + msg);
        }

        public static void LogErrorReplay(string msg, Exception e = null) {
            Debug.LogError("### REPLAY ### " + msg, e);
        }

        public static void LogWarningReplay(string msg) {
            Debug.LogWarning("### REPLAY ### " + msg);
        }
        #endregion

        #region ADMOB
        public static void LogAdMob(string msg) {
            Debug.Log(CreateAdMobMessage(msg));
        }

        public static void LogErrorAdMob(string msg) {
            Debug.LogError(CreateAdMobMessage(msg));
        }

        public static void LogWarningAdMob(string msg) {
            Debug.LogWarning(CreateAdMobMessage(msg));
        }

        static string CreateAdMobMessage(string msg) {
            // Dot separator continues the tag into the message, as in the network helpers.
            return "[[AdMob]]." + msg;
        }
        #endregion
    }
}
