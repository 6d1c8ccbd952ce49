// SKELETON: to be implemented (settings issue)
using System;

namespace MelvaRex.Stats
{
	public static class GameStats
	{
		public enum Consent { Unknown, Granted, Denied }

		public static Consent CurrentConsent => throw new NotImplementedException();
		public static bool NeedsConsentQuestion => throw new NotImplementedException();
		public static void SetConsent(bool granted, bool answeredQuestion) => throw new NotImplementedException();
		public static void ApplyConsentFromSettings() => throw new NotImplementedException();
		public static void Attach(NumberMatrixGame game) => throw new NotImplementedException();
		public static void MatchAbandoned(string reason) => throw new NotImplementedException();
		public static void ReplayStarted(string modeName, int levelCount) => throw new NotImplementedException();
		public static void StoryRunEnded(string mode, bool completedAll, int levelReached, int totalScore) => throw new NotImplementedException();
		public static void HiScoreSigned(string board, int totalScore, string name) => throw new NotImplementedException();
		public static void SteamLinkClicked(string source) => throw new NotImplementedException();
	}
}
