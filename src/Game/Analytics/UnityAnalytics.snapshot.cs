/*
 * Forwards game analytics to Unity's legacy UnityEngine.Analytics custom events. Each Track method
 * builds a string-keyed dictionary, either from its parameters or, in Track, from a DataModel. It
 * passes that dictionary to SendCustomEvent with an event name taken from the AnalyticsEvent enum.
 * SendCustomEvent drops List<string> values, sends the event, and passes the AnalyticsResult to
 * ValidateResult, which logs failures rather than returning them. Initialize sets the instance's
 * flag and subscribes to session changes; the Track methods never check that flag.
 */
namespace Game.Analytics
{
    using System;
    using System.Collections.Generic;
    using MelvaRex.Utils.Debug;
    using UnityEngine.Analytics;

    public class UnityAnalytics : IAnalytics
    {
        /// <summary>
        /// Set only by Initialize and never cleared. It reflects this instance, not Unity's
        /// analytics state; that state shows up only as AnalyticsResult.NotInitialized when
        /// sending.
        /// </summary>
        private bool initialized = false;

        /// <summary>
        /// Logs the current Unity session details, applies the user id, marks the instance
        /// initialized and subscribes to session changes. It then invokes completed synchronously
        /// before returning, so completed must not be null.
        /// </summary>
        public void Initialize(string userId, Action completed)
        {
            DebugGameUtils.LogAnalytics(
                "Initialize userid=" + AnalyticsSessionInfo.userId +
                ", sessionstate=" + AnalyticsSessionInfo.sessionState.ToString() +
                ", sessionid=" + AnalyticsSessionInfo.sessionId.ToString() +
                ", sessionelapsedtime=" + AnalyticsSessionInfo.sessionElapsedTime.ToString() +
                ", sessionFirstRun=" + AnalyticsSessionInfo.sessionFirstRun.ToString()
            );
            
            ChangeUserId(userId);

            initialized = true;
            // sessionStateChanged is a static event, so each extra Initialize call adds another
            // subscription and every later state change is logged once per call.
            AnalyticsSessionInfo.sessionStateChanged += OnSessionStateChanged;

            completed();
        }

        /// <summary>
        /// Logging only. The user id is read fresh from AnalyticsSessionInfo, while the other
        /// values come from the event arguments.
        /// </summary>
        private void OnSessionStateChanged(AnalyticsSessionState sessionState, long sessionId, long sessionElapsedTime, bool sessionChanged)
        {
            DebugGameUtils.LogAnalytics(
                "OnSessionStateChanged userid=" + AnalyticsSessionInfo.userId +
                ", sessionstate=" + sessionState.ToString() +
                ", sessionid=" + sessionId.ToString() +
                ", sessionelapsedtime=" + sessionElapsedTime.ToString() + 
                ", sessionchanged=" + sessionChanged.ToString()
            );
        }

        public bool IsInitialized()
        {
            return initialized;
        }

        /// <summary>
        /// Reads Unity's session user id, independent of any id passed to Initialize.
        /// </summary>
        public string GetUserId()
        {
            return AnalyticsSessionInfo.userId;
        }

        public void ChangeUserId(string userId)
        {
        }

        public void TrackMatchStart(
            double matchStartTimeStamp,
            bool playerStarting,
            string opponentUID,
            bool opponentBot,
            string matchLayout,
            string playerTrick1,
            string playerTrick2,
            string playerTrick3,
            string playerTrick4,
            string playerTrick5,
            int playerTrick1Level,
            int playerTrick2Level,
            int playerTrick3Level,
            int playerTrick4Level,
            int playerTrick5Level,
            string matchId,
            List<string> playerDeckList,
            int? botSkill,
            int deck
        )
        {
            // Enum ToString yields the member name, so the event is sent as "MATCH_START". Only
            // player_starting and matchId enter the payload; the other arguments, playerDeckList
            // included, do not reach it.
            string analyticsEvent = AnalyticsEvent.MATCH_START.ToString();

            Dictionary<string, object> data = new Dictionary<string, object>();

            data.Add("player_starting", playerStarting);
            data.Add("matchId", matchId);

            SendCustomEvent(analyticsEvent, data);
        }

        public void TrackMatchEnd(
            double matchEndTimeStamp,
            bool playerStarting,
            string opponentUID,
            bool opponentBot,
            string matchLayout,
            string playerTrick1,
            string playerTrick2,
            string playerTrick3,
            string playerTrick4,
            string playerTrick5,
            int playerTrick1Level,
            int playerTrick2Level,
            int playerTrick3Level,
            int playerTrick4Level,
            int playerTrick5Level,
            string matchResult,
            int matchRewardXP,
            int matchRewardChips,
            int matchTurnCount,
            string matchId,
            int stageLevel,
            int totalMatches,
            double durationSeconds,
            int usedTricks,
            List<string> playerDeckList,
            int usedTricksTotal,
            string invite
        )
        {
            // Sends eight keys; the trick, opponent, reward, deck and invite arguments are not in
            // the payload. Keys mix snake_case and camelCase, and those exact strings name the
            // fields in the sent event.
            string analyticsEvent = AnalyticsEvent.MATCH_END.ToString();

            Dictionary<string, object> data = new Dictionary<string, object>();

            data.Add("player_starting", playerStarting);
            data.Add("match_result", matchResult);
            data.Add("match_turn_count", matchTurnCount);
            data.Add("matchId", matchId);
            data.Add("stageLevel", stageLevel);
            data.Add("totalMatches", totalMatches);
            data.Add("durationSeconds", durationSeconds);
            data.Add("usedTricks", usedTricks);

            SendCustomEvent(analyticsEvent, data);
        }

        public void TrackTutorialStart(string tutorialId)
        {
            string analyticsEvent = AnalyticsEvent.TUTORIAL_START.ToString();

            Dictionary<string, object> data = new Dictionary<string, object>();

            data.Add("tutorialId", tutorialId);

            SendCustomEvent(analyticsEvent, data);
        }

        /// <summary>
        /// Same three keys as TrackTutorialMatch (tutorialId, stepName, durationSeconds); only the
        /// event name from the enum differs.
        /// </summary>
        public void TrackOnboardingFunnel(
            string tutorialId,
            string stepName,
            double durationSeconds
        )
        {
            string analyticsEvent = AnalyticsEvent.ONBOARDING_FUNNEL.ToString();

            Dictionary<string, object> data = new Dictionary<string, object>();

            data.Add("tutorialId", tutorialId);
            data.Add("stepName", stepName);
            data.Add("durationSeconds", durationSeconds);

            SendCustomEvent(analyticsEvent, data);
        }

        public void TrackTutorialMatch(
            string tutorialId,
            string stepName,
            double durationSeconds
        )
        {
            string analyticsEvent = AnalyticsEvent.TUTORIAL_MATCH.ToString();

            Dictionary<string, object> data = new Dictionary<string, object>();

            data.Add("tutorialId", tutorialId);
            data.Add("stepName", stepName);
            data.Add("durationSeconds", durationSeconds);

            SendCustomEvent(analyticsEvent, data);
        }

        public void TrackTutorialComplete(string tutorialId)
        {
            string analyticsEvent = AnalyticsEvent.TUTORIAL_COMPLETE.ToString();

            Dictionary<string, object> data = new Dictionary<string, object>();

            data.Add("tutorialId", tutorialId);

            SendCustomEvent(analyticsEvent, data);
        }        

        /// <summary>
        /// Not part of IAnalytics, so callers need the concrete UnityAnalytics type. Here
        /// matchResult is an int under key "matchResult", whereas TrackMatchEnd sends a string
        /// under "match_result".
        /// </summary>
        public void TrackFirstMatches(
            string matchId,
            int matchIndex,
            double durationSeconds,
            int usedTricks,
            int handScore,
            int matchResult
        )
        {
            string analyticsEvent = AnalyticsEvent.FIRST_MATCHES.ToString();

            Dictionary<string, object> data = new Dictionary<string, object>();

            data.Add("matchId", matchId);
            data.Add("matchIndex", matchIndex);
            data.Add("durationSeconds", durationSeconds);
            data.Add("usedTricks", usedTricks);
            data.Add("handScore", handScore);
            data.Add("matchResult", matchResult);

            SendCustomEvent(analyticsEvent, data);
        }

        public void TrackProductPurchased(string currency, string contentId, decimal revenue, int quantity, string orderId, string receiptId)
        {
        }

        /// <summary>
        /// Generic path: AnalyticsUtils.CreateDataDictionary turns the DataModel into key/value
        /// pairs, and the enum member name becomes the event id. For example,
        /// AnalyticsEvent.MATCH_END is sent as "MATCH_END".
        /// </summary>
        public void Track(AnalyticsEvent analyticsEvent, DataModel data)
        {
            Dictionary<string, object> dataDict = AnalyticsUtils.CreateDataDictionary(data);
            SendCustomEvent(analyticsEvent.ToString(), dataDict);
        } 

        /// <summary>
        /// Every Track method funnels here. The filtered copy is sent and the result is only
        /// logged, so callers never learn whether an event was dropped; an unexpected result value,
        /// however, throws out of ValidateResult.
        /// </summary>
        private void SendCustomEvent(string eventId, Dictionary<string, object> data)
        {
            // Validate event data.
            data = FilterUnsupported(data);

            // Fully qualified because inside Game.Analytics the bare name Analytics binds to the
            // Game.Analytics namespace, not to the UnityEngine.Analytics class.
            AnalyticsResult result = UnityEngine.Analytics.Analytics.CustomEvent(eventId, data);

            ValidateResult(eventId, result);
        }

        // INFO: Unsupported are filtered out using the FilterUnsupported function.
        private Dictionary<string, object> FilterUnsupported(Dictionary<string, object> data)
        {
            // Builds a new dictionary and leaves the caller's unchanged. Values whose runtime type
            // is List<string> are skipped with a warning; null values and other collections pass
            // through. Example: {matchId:"m1", deck:List<string>} becomes {matchId:"m1"}.
            Dictionary<string, object> filteredData = new Dictionary<string, object>();

            foreach (KeyValuePair<string, object> entry in data)
            {
                object value = entry.Value;

                // The is test also matches subclasses of List<string>, but not string[] or
                // List<int>.
                if (value is List<string>)
                {
                    DebugGameUtils.LogWarningAnalytics("unsupported value type " + value + "(List<string>) in " + this + "!");
                    continue;
                }

                filteredData.Add(entry.Key, entry.Value);
            }

            return filteredData;
        }

        private void ValidateResult(string eventId, AnalyticsResult result)
        {
            // The seven listed failure codes are logged as errors, and Ok is silent. Any other
            // AnalyticsResult value throws ArgumentOutOfRangeException, which propagates through
            // SendCustomEvent to whoever called the Track method.
            switch (result)
            {
                case AnalyticsResult.NotInitialized:
                case AnalyticsResult.AnalyticsDisabled:
                case AnalyticsResult.TooManyItems:
                case AnalyticsResult.SizeLimitExceeded:
                case AnalyticsResult.TooManyRequests:
                case AnalyticsResult.InvalidData:
                case AnalyticsResult.UnsupportedPlatform:
                    DebugGameUtils.LogErrorAnalytics("event " + eventId + " failed to send with result " + result.ToString() + "!");
                    break;
                case AnalyticsResult.Ok:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
