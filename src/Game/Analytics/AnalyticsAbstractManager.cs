/*
 * Coordinates a list of analytics backends, each wrapped in an AnalyticsContext, for a singleton
 * manager subclass. Subclasses register backends with RegisterImplementation, supply the user id
 * and decide per event and backend whether to send. Init starts the backends one after another,
 * each from the previous backend's completion callback. The public Track sends an event to every
 * context, initializing a backend on the spot if needed, and counts successful calls in
 * trackCounter.
 */
using System;
using System.Collections.Generic;
using MelvaRex.Utils.Debug;
using UnityEngine;

namespace Game.Analytics
{
    public abstract class AnalyticsAbstractManager<T> : MelvaRex.Utils.Singleton<T> where T : MonoBehaviour
    {
        /// <summary>
        /// When false, Init does nothing, and Track and UpdateUserId only log that analytics are
        /// disabled.
        /// </summary>
        public bool analyticsEnabled = true;
        /// <summary>
        /// Registration order is the order in which InitContext initializes backends and Track
        /// visits them.
        /// </summary>
        protected List<AnalyticsContext> contexts = new List<AnalyticsContext>();
        /// <summary>
        /// Goes up by at most one per public Track call, and only when the tracked flag is true
        /// after the loop.
        /// </summary>
        public int trackCounter;

        /// <summary>
        /// Used as the id for lazy initialization in Track, and compared against each backend's own
        /// id in UpdateUserId.
        /// </summary>
        public abstract string GetUserId();

        /// <summary>
        /// The subclass filters and sends the event for one context. The private wrapper below
        /// catches anything it throws, and keeps its return value only for UnityAnalytics contexts.
        /// </summary>
        protected abstract bool Track(AnalyticsEvent analyticsEvent, AnalyticsContext analyticsContext,
            DataModel data = null);

        /// <summary>
        /// Must run before Init, because InitContext reads contexts by index starting at 0.
        /// </summary>
        protected void RegisterImplementation(IAnalytics analytics)
        {
            contexts.Add(new AnalyticsContext(analytics));
        }

        /// <summary>
        /// Also returns true when no context is registered.
        /// </summary>
        public bool IsInit()
        {
            foreach (var context in contexts)
            {
                if (!context.analytics.IsInitialized())
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the first context in registration order whose backend is not initialized, or
        /// null when every backend is initialized or the list is empty.
        /// </summary>
        public AnalyticsContext GetNonInit()
        {
            foreach (var context in contexts)
            {
                if (!context.analytics.IsInitialized())
                {
                    return context;
                }
            }

            return null;
        }

        /// <summary>
        /// Needs at least one registered context, because InitContext reads contexts[0]. completed
        /// is never called while analytics are disabled.
        /// </summary>
        public void Init(string userId, Action completed)
        {
            if (analyticsEnabled)
            {
                InitContext(userId, 0, completed);
            }
        }

        /// <summary>
        /// Forms a chain through callbacks: with three contexts, contexts[1] starts inside the
        /// callback of contexts[0], contexts[2] inside that of contexts[1], and completed runs
        /// inside the callback of contexts[2].
        /// </summary>
        private void InitContext(string userId, int index, Action completed)
        {
            contexts[index].analytics.Initialize(userId, () =>
            {
                // The pre-increment moves to the next backend before the bounds check, so the
                // chain ends once index equals contexts.Count.
                if (++index < contexts.Count)
                {
                    // Only exceptions thrown synchronously while starting the next backend are
                    // caught here. The chain then stops, and completed is not called.
                    try
                    {
                        InitContext(userId, index, completed);
                    }
                    catch (Exception e)
                    {
                        // index has already been advanced, so contexts[index] is the backend that
                        // failed to start.
                        var message = "Failed to Init analytic context " + contexts[index].analytics + " for user " + userId;
                        DebugGameUtils.LogErrorAnalytics(message, e);
                        MelvaRex.Utils.Debug.DebugUtils.LogException("Analytics Init context error!\n" + message + "\n" + e);
                    }
                }
                else
                {
                    completed();
                }
            });
        }

        public void Track(AnalyticsEvent analyticsEvent, DataModel data = null)
        {
            if (analyticsEnabled)
            {
                var tracked = false;
                foreach (var context in contexts)
                {
                    var analytics = context.analytics;
                    if (!analytics.IsInitialized())
                    {
                        DebugGameUtils.LogAnalytics("initializing by tracking " + analyticsEvent + " in " +
                                                    analytics);
                        // The lambda captures both context and tracked. Whether its result is seen
                        // by the check below depends on whether Initialize invokes the callback
                        // before it returns.
                        analytics.Initialize(GetUserId(), () => { tracked = Track(context, analyticsEvent, data); });
                    }
                    else
                    {
                        tracked = Track(context, analyticsEvent, data);
                    }
                }

                // tracked holds only the last value assigned to it, so a single call adds at most
                // one, however many contexts there are.
                if (tracked)
                {
                    trackCounter++;
                }
            }
            else
            {
                DebugGameUtils.LogAnalytics("analytics are disabled!");
            }
        }

        /// <summary>
        /// Exceptions from the subclass are logged and not rethrown, and the method then returns
        /// false.
        /// </summary>
        private bool Track(AnalyticsContext context, AnalyticsEvent analyticsEvent, DataModel data)
        {
            var tracked = false;
            try
            {
                // Only a UnityAnalytics context passes the subclass result through. For any other
                // backend the event is still sent, but this method returns false.
                if (context.analytics is UnityAnalytics)
                {
                    tracked = Track(analyticsEvent, context, data);
                }
                else
                {
                    Track(analyticsEvent, context, data);
                }
            }
            catch (Exception e)
            {
                var message = "Failed to track " + analyticsEvent + " in " + context.analytics;
                DebugGameUtils.LogErrorAnalytics(message, e);
                MelvaRex.Utils.Debug.DebugUtils.LogException("Analytics tracking error!\n" + message + "\n" + e);
            }

            if (tracked)
            {
                DebugGameUtils.LogAnalytics("tracking " + analyticsEvent + " in " + context.analytics);
            }

            return tracked;
        }

        /// <summary>
        /// Pushes the current GetUserId() value to every backend. A backend whose id already
        /// matches is left unchanged.
        /// </summary>
        public void UpdateUserId()
        {
            if (analyticsEnabled)
            {
                foreach (var context in contexts)
                {
                    DebugGameUtils.LogAnalytics("updating user id " + GetUserId() + " " + context.analytics);
                    UpdateUserId(context);
                }
            }
            else
            {
                DebugGameUtils.LogAnalytics("analytics are disabled!");
            }
        }

        private void UpdateUserId(AnalyticsContext ctx)
        {
            var ai = ctx.analytics;
            string newUserId = GetUserId();
            // GetUserId() must not return null, since Equals is called on its result.
            if (!newUserId.Equals(ai.GetUserId()))
            {
                DebugGameUtils.LogAnalytics("changing user id " + ai.GetUserId() + " " + ai + " to " + newUserId);
                ai.ChangeUserId(newUserId);
            }
        }
    }
}
