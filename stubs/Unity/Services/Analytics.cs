// Stand-in for the Unity engine's legacy Analytics service: no server here, so CustomEvent keeps
// the events it is given (for the host) and answers Ok. Nothing here is Unity's own code.
using System.Collections.Generic;

namespace UnityEngine.Analytics
{
    public enum AnalyticsResult { Ok, NotInitialized, AnalyticsDisabled, TooManyItems, SizeLimitExceeded, TooManyRequests, InvalidData, UnsupportedPlatform }

    public enum AnalyticsSessionState { kSessionStopped, kSessionStarted, kSessionPaused, kSessionResumed }

    public static class AnalyticsSessionInfo
    {
        public delegate void SessionStateChanged(AnalyticsSessionState sessionState, long sessionId, long sessionElapsedTime, bool sessionChanged);

        public static event SessionStateChanged sessionStateChanged;
        public static string userId => "local-user";
        public static AnalyticsSessionState sessionState => AnalyticsSessionState.kSessionStarted;
        public static long sessionId => 1;
        public static long sessionElapsedTime => (long)(Time.unscaledTime * 1000f);
        public static bool sessionFirstRun => false;
    }

    public static class Analytics
    {
        public static AnalyticsResult CustomEvent(string customEventName, IDictionary<string, object> eventData)
        {
            EngineHost.AnalyticsEvents.Add((customEventName, new Dictionary<string, object>(eventData ?? new Dictionary<string, object>())));
            return AnalyticsResult.Ok;
        }
    }
}
