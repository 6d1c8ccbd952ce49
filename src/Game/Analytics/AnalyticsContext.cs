/*
 * Per-backend record that pairs an IAnalytics instance with load timing fields and an event id.
 * The constructor sets only analytics.
 */
using System;

namespace Game.Analytics
{
    public class AnalyticsContext
    {
        public IAnalytics analytics;
        public DateTime loadStartedTime;
        public bool loadStarted;
        public bool loadFinished;
        public string eventId;

        public AnalyticsContext(IAnalytics analytics)
        {
            this.analytics = analytics;
        }
    }
}
