/*
 * Concrete analytics singleton that registers one UnityAnalytics backend and filters every event
 * before sending it. The base class calls the Track override once per context. That override first
 * applies ShouldTrackWithException, which caps store-open events and drops onboarding events for
 * UnityAnalytics. It then applies ValidateData, which checks that the payload type matches the
 * event. Only events in a fixed list reach the backend's Track, and any other event is logged as
 * unsupported. The user id it reports is the literal text "null".
 */
using System;
using MelvaRex.Utils.Debug;
using Game.Analytics.Model;

namespace Game.Analytics
{
    public class AnalyticsManager : AnalyticsAbstractManager<AnalyticsManager>
    {
        /// <summary>
        /// Counts STORE_OPEN events let through, summed over all contexts. Nothing in this class
        /// resets it, so once it reaches the cap, every later store-open event is dropped.
        /// </summary>
        private int unityStoreOpened;

        /// <summary>
        /// Registering in the constructor means contexts already holds one entry before the first
        /// Init or Track call.
        /// </summary>
        public AnalyticsManager()
        {
            RegisterImplementation(new UnityAnalytics());
        }

        /// <summary>
        /// Because this is a fixed string, lazy initialization in Track always uses "null".
        /// UpdateUserId changes a backend's id only when that backend reports a different value.
        /// </summary>
        public override string GetUserId()
        {
            return "null";
        }

        /// <summary>
        /// Returns false in three cases: the event is filtered out, the data fails validation, or
        /// the event is not in the allowed list. Otherwise it forwards the event and returns true.
        /// ValidateData can throw for an unlisted event that carries data; the base class wrapper
        /// catches this.
        /// </summary>
        protected override bool Track(AnalyticsEvent analyticsEvent, AnalyticsContext analyticsContext, DataModel data = null)
        {
            // Runs before validation, so the store-open counter still advances when the payload is
            // rejected afterwards.
            var tracked = ShouldTrackWithException(analyticsEvent, analyticsContext);
            // Short-circuit evaluation skips ValidateData when the filter has already rejected the
            // event.
            if (!tracked || !ValidateData(analyticsEvent, data))
            {
                return false;
            }

            // Allowed-event list, which must stay in step with the cases in ValidateData. An event
            // listed here but missing there throws when it carries data. An event listed there but
            // missing here is logged as unsupported.
            if (analyticsEvent is
                // game
                AnalyticsEvent.MATCH_START or AnalyticsEvent.MATCH_END or AnalyticsEvent.ONBOARDING_FUNNEL
                    or AnalyticsEvent.TUTORIAL_MATCH or AnalyticsEvent.FIRST_MATCHES
                    or AnalyticsEvent.TUTORIAL_START or AnalyticsEvent.TUTORIAL_COMPLETE or AnalyticsEvent.TUTORIAL_SKIP
                    or AnalyticsEvent.LEADERBOARD_DAILY_OPENED or AnalyticsEvent.LEADERBOARD_GLOBAL_OPENED
                    or AnalyticsEvent.CHEAT_SHEET_OPENED
                    or AnalyticsEvent.STORE_OPEN
                    or AnalyticsEvent.TRICK_UPGRADE or AnalyticsEvent.TRICK_UNLOCK
                    or AnalyticsEvent.STAGE_UP or AnalyticsEvent.STAGE_DOWN or AnalyticsEvent.SESSION_START
                    or AnalyticsEvent.DD_SPEEDUP
                    or AnalyticsEvent.TRICK_SPEEDUP_PURCHASE
                    or AnalyticsEvent.PRODUCT_PURCHASE_DEMO
                    or AnalyticsEvent.ATF_BUBBLE_SHOWN
                    or AnalyticsEvent.PRODUCT_PURCHASED
                    or AnalyticsEvent.PRODUCT_PURCHASE_HAT
                    or AnalyticsEvent.PRODUCT_PURCHASE_DD
                    or AnalyticsEvent.PRODUCT_PURCHASE_COINS
                    or AnalyticsEvent.PRODUCT_PURCHASE_IAP
                    or AnalyticsEvent.WINNING_RUSH_COLLECT
                    or AnalyticsEvent.WINNING_RUSH_SPEEDUP
                    or AnalyticsEvent.VIDEO_AD_DD_OFFER or AnalyticsEvent.VIDEO_AD_DD
                    or AnalyticsEvent.VIDEO_AD_DD_REWARDED or AnalyticsEvent.VIDEO_AD_DD_CANCELLED
                    or AnalyticsEvent.VIDEO_AD_MATCH_REWARD_OFFER or AnalyticsEvent.VIDEO_AD_MATCH_REWARD
                    or AnalyticsEvent.VIDEO_AD_MATCH_REWARD_REWARDED or AnalyticsEvent.VIDEO_AD_MATCH_REWARD_CANCELLED
                    or AnalyticsEvent.BOOSTER_XP_OFFERED or AnalyticsEvent.BOOSTER_XP_BOUGHT
                    or AnalyticsEvent.BOOSTER_SOFT_OFFERED or AnalyticsEvent.BOOSTER_SOFT_BOUGHT
                    or AnalyticsEvent.BOOSTER_PROGRESSION_OFFERED or AnalyticsEvent.BOOSTER_PROGRESSION_BOUGHT
                    or AnalyticsEvent.PVP_INVITE
                    or AnalyticsEvent.FRIEND_ADD or AnalyticsEvent.FRIEND_REMOVE or AnalyticsEvent.FRIENDS_OPENED
                    or AnalyticsEvent.INAGME_CHAT_OPENED or AnalyticsEvent.INAGME_CHAT_SENT
                    or AnalyticsEvent.NO_INSTANCES_ACCEPTED or AnalyticsEvent.NO_INSTANCES_REFUSED
                    or AnalyticsEvent.NO_CHEST_SLOT_ACCEPTED or AnalyticsEvent.NO_CHEST_SLOT_REFUSED
                    or AnalyticsEvent.ACCOUNT_GHOSTED
                    or AnalyticsEvent.SPECIAL_COMPOUND_OFFER_COINS_OFFERED
                    or AnalyticsEvent.SPECIAL_COMPOUND_OFFER_HATS_OFFERED
                    or AnalyticsEvent.PVP_INVITE_ACCEPTED 
                    or AnalyticsEvent.PVP_INVITE_ACCEPTED_REDUCED_TRICKS
                    or AnalyticsEvent.PVP_INVITE_REFUSED 
                    or AnalyticsEvent.PVP_INVITE_REFUSED_REDUCED_TRICKS
                    or AnalyticsEvent.PVP_INVITE_POSTPONED
                    or AnalyticsEvent.PVP_INVITE_POSTPONED_REDUCED_TRICKS)
            {
                // The backend's own return value is not checked, so tracked stays true from the
                // filter.
                analyticsContext.analytics.Track(analyticsEvent, data);
            }
            else
            {
                tracked = false;
                // Sent to the error log with no exception object.
                DebugGameUtils.LogErrorAnalytics("unsupported AnalyticsTrackType " + analyticsEvent, null);
            }

            return tracked;
        }

        /// <summary>
        /// Applies two independent rules. The store-open cap applies to every context; the
        /// onboarding rule applies only to UnityAnalytics contexts.
        /// </summary>
        private bool ShouldTrackWithException(AnalyticsEvent analyticsEvent, AnalyticsContext analyticsContext)
        {
            var tracked = true;

            if (analyticsEvent == AnalyticsEvent.STORE_OPEN)
            {
                // The cap depends on the number of contexts. With one context it is 9: the first
                // nine store-open events raise the counter from 0 to 9 and are kept. From the
                // tenth event on, the counter stays at 9 and every store-open event is dropped.
                if (unityStoreOpened == 10 * contexts.Count - 1)
                {
                    tracked = false;
                }
                else
                {
                    unityStoreOpened++;
                }
            }

            // The constructor registers only a UnityAnalytics backend, so onboarding,
            // tutorial-match and first-matches events are dropped here, before any validation.
            if (analyticsContext.analytics is UnityAnalytics)
            {
                if (analyticsEvent == AnalyticsEvent.ONBOARDING_FUNNEL ||
                    analyticsEvent is
                        AnalyticsEvent.TUTORIAL_MATCH or AnalyticsEvent.FIRST_MATCHES
                        or AnalyticsEvent.ONBOARDING_FUNNEL)
                {
                    tracked = false;
                }
            }

            return tracked;
        }

        /// <summary>
        /// A null payload always passes. Otherwise the data must be an instance of the model type
        /// paired with the event.
        /// </summary>
        private bool ValidateData(AnalyticsEvent analyticsEvent, DataModel data)
        {
            if (data == null)
            {
                return true;
            }

            var valid = false;
            // Any event with no case here throws ArgumentOutOfRangeException, but only when data
            // is non-null.
            switch (analyticsEvent)
            {
                case AnalyticsEvent.PRODUCT_PURCHASE_HAT:
                {
                    valid = data is ProductPurchaseHatDataModel;
                    break;
                }
                case AnalyticsEvent.PRODUCT_PURCHASE_DD:
                {
                    valid = data is ProductPurchaseDDDataModel;
                    break;
                }
                case AnalyticsEvent.PRODUCT_PURCHASE_COINS:
                {
                    valid = data is ProductPurchaseCoinsDataModel;
                    break;
                }
                case AnalyticsEvent.PRODUCT_PURCHASE_IAP:
                {
                    valid = data is ProductPurchaseIAPDataModel;
                    break;
                }

                case AnalyticsEvent.WINNING_RUSH_COLLECT:
                {
                    valid = data is WinningRushCollectDataModel;
                    break;
                }

                case AnalyticsEvent.WINNING_RUSH_SPEEDUP:
                {
                    valid = data is WinningRushSpeedupDataModel;
                    break;
                }
                case AnalyticsEvent.STORE_OPEN:
                {
                    valid = data is StoreOpenDataModel;
                    break;
                }
                case AnalyticsEvent.TRICK_UPGRADE:
                {
                    valid = data is TrickUpgradeDataModel;
                    break;
                }
                case AnalyticsEvent.TRICK_UNLOCK:
                {
                    valid = data is TrickUnlockDataModel;
                    break;
                }
                case AnalyticsEvent.STAGE_UP:
                {
                    valid = data is StageUpDataModel;
                    break;
                }
                case AnalyticsEvent.STAGE_DOWN:
                {
                    valid = data is StageDownDataModel;
                    break;
                }
                case AnalyticsEvent.SESSION_START:
                {
                    valid = data is SessionStartDataModel;
                    break;
                }
                case AnalyticsEvent.DD_SPEEDUP:
                {
                    valid = data is DDSpeedupDataModel;
                    break;
                }

                case AnalyticsEvent.TRICK_SPEEDUP_PURCHASE:
                {
                    valid = data is TrickSpeedupPurchaseDataModel;
                    break;
                }

                case AnalyticsEvent.PRODUCT_PURCHASE_DEMO:
                {
                    valid = data is ProductPurchaseDemoDataModel;
                    break;
                }
                case AnalyticsEvent.ATF_BUBBLE_SHOWN:
                {
                    valid = data is AtfBubbleDataModel;
                    break;
                }
                case AnalyticsEvent.PRODUCT_PURCHASED:
                {
                    valid = data is ProductPurchasedDataModel;
                    break;
                }

                case AnalyticsEvent.PVP_INVITE:
                {
                    valid = data is PvPInviteDataModel;
                    break;
                }

                // All six invite-response events share one payload type.
                case AnalyticsEvent.PVP_INVITE_ACCEPTED:
                case AnalyticsEvent.PVP_INVITE_ACCEPTED_REDUCED_TRICKS:
                case AnalyticsEvent.PVP_INVITE_REFUSED:
                case AnalyticsEvent.PVP_INVITE_REFUSED_REDUCED_TRICKS:
                case AnalyticsEvent.PVP_INVITE_POSTPONED:
                case AnalyticsEvent.PVP_INVITE_POSTPONED_REDUCED_TRICKS:
                {
                    valid = data is PvPInviteAcceptDataModel;
                    break;
                }
                // These events take no payload. Reaching this point with data leaves valid false,
                // so the event is rejected.
                case AnalyticsEvent.MATCH_START:
                case AnalyticsEvent.MATCH_END:
                case AnalyticsEvent.ONBOARDING_FUNNEL:
                case AnalyticsEvent.TUTORIAL_MATCH:
                case AnalyticsEvent.FIRST_MATCHES:
                case AnalyticsEvent.TUTORIAL_START:
                case AnalyticsEvent.TUTORIAL_COMPLETE:
                case AnalyticsEvent.TUTORIAL_SKIP:
                case AnalyticsEvent.LEADERBOARD_DAILY_OPENED:
                case AnalyticsEvent.LEADERBOARD_GLOBAL_OPENED:
                case AnalyticsEvent.CHEAT_SHEET_OPENED:
                case AnalyticsEvent.VIDEO_AD_DD_OFFER:
                case AnalyticsEvent.VIDEO_AD_DD:
                case AnalyticsEvent.VIDEO_AD_DD_REWARDED:
                case AnalyticsEvent.VIDEO_AD_DD_CANCELLED:
                case AnalyticsEvent.VIDEO_AD_MATCH_REWARD_OFFER:
                case AnalyticsEvent.VIDEO_AD_MATCH_REWARD:
                case AnalyticsEvent.VIDEO_AD_MATCH_REWARD_REWARDED:
                case AnalyticsEvent.VIDEO_AD_MATCH_REWARD_CANCELLED:
                case AnalyticsEvent.BOOSTER_XP_OFFERED:
                case AnalyticsEvent.BOOSTER_XP_BOUGHT:
                case AnalyticsEvent.BOOSTER_SOFT_OFFERED:
                case AnalyticsEvent.BOOSTER_SOFT_BOUGHT:
                case AnalyticsEvent.BOOSTER_PROGRESSION_OFFERED:
                case AnalyticsEvent.BOOSTER_PROGRESSION_BOUGHT:
                case AnalyticsEvent.FRIEND_ADD:
                case AnalyticsEvent.FRIEND_REMOVE:
                case AnalyticsEvent.FRIENDS_OPENED:
                case AnalyticsEvent.INAGME_CHAT_OPENED:
                case AnalyticsEvent.INAGME_CHAT_SENT:
                case AnalyticsEvent.NO_INSTANCES_ACCEPTED:
                case AnalyticsEvent.NO_INSTANCES_REFUSED:
                case AnalyticsEvent.NO_CHEST_SLOT_ACCEPTED:
                case AnalyticsEvent.NO_CHEST_SLOT_REFUSED:
                case AnalyticsEvent.ACCOUNT_GHOSTED:
                case AnalyticsEvent.SPECIAL_COMPOUND_OFFER_COINS_OFFERED:
                case AnalyticsEvent.SPECIAL_COMPOUND_OFFER_HATS_OFFERED:
                    break;
                // The exception travels up to the base class wrapper, which logs it and returns
                // false.
                default: throw new ArgumentOutOfRangeException(nameof(analyticsEvent), analyticsEvent, "Unsupported");
            }

            if (!valid)
            {
                // data cannot be null here, because of the early return above.
                DebugGameUtils.LogErrorAnalytics("Invalid data " + data.GetType().Name + " for event " + analyticsEvent, null);
            }

            return valid;
        }
    }
}
