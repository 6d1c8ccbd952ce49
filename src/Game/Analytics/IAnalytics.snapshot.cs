namespace Game.Analytics
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A contract for analytics backends. Callers should check IsInitialized before tracking, since
    /// an uninitialized backend may drop events.
    /// </summary>
    public interface IAnalytics
    {
        /// <summary>
        /// Implementations call completed once they are ready. UnityAnalytics calls it
        /// synchronously.
        /// </summary>
        public void Initialize(string userId, Action completed);

        public bool IsInitialized();

        public string GetUserId(); // AnalyticsSessionInfo.userId

        public void ChangeUserId(string userId); // "SetUserId" not necessary anymore, as the User ID is provided in AnalyticsSessionInfo.userId. https://docs.unity3d.com/6000.1/Documentation/ScriptReference/Unity.Services.Analytics.AnalyticsSessionInfo-userId.html

        /// <summary>
        /// An implementation may send only a subset of these arguments. List arguments such as
        /// playerDeckList can be filtered out before sending by backends that do not support them.
        /// </summary>
        public void TrackMatchStart(
            double matchStartTimeStamp,
            bool
                playerStarting, // One of the primary indicators of whether players ultimately stick around, and our monetization potential. If only from the get-go there is some deterioration in retention between the splits, we should investigate.
            string opponentUID, // Player ID of the opponent, that we need to track the retention and engagemnent metric specifically for those matches.
            bool opponentBot, // One of the primary indicators of whether players ultimately stick around, and our monetization potential. If only from the get-go there is some deterioration in retention between the splits, we should investigate.
            string matchLayout, // Which layout did the players play. Are players engaging with a certain layout more than they do others?
            string playerTrick1, // Missing in the old analytics
            string playerTrick2, // Missing in the old analytics
            string playerTrick3, // Missing in the old analytics
            string playerTrick4, // Missing in the old analytics
            string playerTrick5, // Missing in the old analytics
            int playerTrick1Level, 
            int playerTrick2Level, 
            int playerTrick3Level, 
            int playerTrick4Level, 
            int playerTrick5Level, 
            string matchId,
            List<string> playerDeckList, // Missing in the old analytics
            int? botSkill, // Missing in the old analytics
            int deck
        );

        /// <summary>
        /// An implementation may send only a subset of these arguments. matchResult is a free
        /// string here but an int in FirstMatches, so the two are not interchangeable.
        /// </summary>
        public void TrackMatchEnd(
            double matchEndTimeStamp,
            bool
                playerStarting, // One of the primary indicators of whether players ultimately stick around, and our monetization potential. If only from the get-go there is some deterioration in retention between the splits, we should investigate.
            string opponentUID, // Player ID of the opponent, that we need to track the retention and engagemnent metric specifically for those matches.
            bool opponentBot, // One of the primary indicators of whether players ultimately stick around, and our monetization potential. If only from the get-go there is some deterioration in retention between the splits, we should investigate.
            string matchLayout, // Which layout did the players play. 

            string playerTrick1, // Missing in the old analytics
            string playerTrick2, // Missing in the old analytics
            string playerTrick3, // Missing in the old analytics
            string playerTrick4, // Missing in the old analytics
            string playerTrick5, // Missing in the old analytics

            int playerTrick1Level,
            int playerTrick2Level,
            int playerTrick3Level,
            int playerTrick4Level,
            int playerTrick5Level,

            string matchResult, // One of the primary indicators of whether players ultimately stick around, and our monetization potential. Turn count is a better way to measure the solvability of our levels, 
            int matchRewardXP, // See how much they guide the overall balance incl. progression. But for now, this is a nice-to-have metric.
            int matchRewardChips,
            int matchTurnCount,
            string matchId,
            int stageLevel, // Missing in the old analytics
            int totalMatches, // Missing in the old analytics
            double durationSeconds, // Missing in the old analytics
            int usedTricks, // Missing in the old analytics
            List<string> playerDeckList, // Missing in the old analytics
            int usedTricksTotal, // Missing in the old analytics
            string invite // Missing in the old analytics
        );

        public void TrackTutorialStart(
            string tutorialId
            // Missing in the old analytics
        );
        
        public void TrackOnboardingFunnel(
            string tutorialId,
            string stepName,
            double durationSeconds
            // Missing in the old analytics
        );
        
        public void TrackTutorialMatch(
            string tutorialId,
            string stepName,
            double durationSeconds
            // Missing in the old analytics
        );
        
        public void TrackTutorialComplete(
            string tutorialId
            // Missing in the old analytics
        ); 
        
        /// <summary>
        /// revenue is a decimal to keep money amounts exact.
        /// </summary>
        public void TrackProductPurchased(
            string currency,
            string contentId,
            decimal revenue,
            int quantity,
            string orderId,
            string receiptId
        ); 

        /// <summary>
        /// A generic entry point. The DataModel is converted into a dictionary before sending, so
        /// the model type has to match the event it is tracked with.
        /// </summary>
        public void Track(AnalyticsEvent analyticsEvent, DataModel data);
    }
}
