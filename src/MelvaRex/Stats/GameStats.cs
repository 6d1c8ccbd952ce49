/*
 * Appends anonymous play events to stats.log under Application.persistentDataPath, one JSON object
 * per line, and only while consent is Granted. Consent stays Unknown, so nothing is written, until
 * ApplyConsentFromSettings or SetConsent runs. Attach subscribes to one NumberMatrixGame's start
 * and end events. The _matchUnfinished flag they toggle lets MatchAbandoned log only a match that
 * has started but not ended.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelvaRex.Utils;
using Newtonsoft.Json;
using UnityEngine;

namespace MelvaRex.Stats
{
	/// <summary>
	/// Anonymni statistiky hrani, jen se souhlasem hrace (nastaveni SETTINGS_ANALYTICS_CONSENT).
	/// Zadny server: udalosti se zapisuji lokalne do stats.log v persistentDataPath, po radcich JSON.
	/// </summary>
	public static class GameStats
	{
		/// <summary>Hodnoty ulozene v SETTINGS_ANALYTICS_CONSENT (0 = jeste se nezeptalo).</summary>
		public enum Consent { Unknown = 0, Granted = 1, Denied = 2 }

		public const string FileName = "stats.log";

		private static Consent _consent;
		private static NumberMatrixGame _attachedGame;
		private static bool _matchUnfinished;

		public static Consent CurrentConsent => _consent;

		/// <summary>Hrac jeste neodpovedel, zda statistiky povoli.</summary>
		public static bool NeedsConsentQuestion => _consent == Consent.Unknown;

		/// <summary>Nastavi souhlas; saveNow = rovnou ulozit nastaveni (odpoved na dotaz), jinak se ulozi s volbami.</summary>
		public static void SetConsent(bool granted, bool saveNow)
		{
			// The field changes even when there is no PersistenceManager, so consent holds for
			// this session but is not stored.
			_consent = granted ? Consent.Granted : Consent.Denied;
			PersistenceManager persistence = Singleton<PersistenceManager>.Instance;
			if (persistence == null) return;
			persistence.Model.SETTINGS_ANALYTICS_CONSENT = (int)_consent;
			if (saveNow) persistence.Save(PersistenceManager.Section.SETTINGS);
		}

		public static void ApplyConsentFromSettings()
		{
			PersistenceManager persistence = Singleton<PersistenceManager>.Instance;
			int stored = persistence != null ? persistence.Model.SETTINGS_ANALYTICS_CONSENT : 0;
			// A stored value outside 0 to 2, for example 5, becomes Unknown, so
			// NeedsConsentQuestion turns true again.
			_consent = Enum.IsDefined(typeof(Consent), stored) ? (Consent)stored : Consent.Unknown;
		}

		/// <summary>Sleduje konec zapasu dane hry (jen jedne: pripojeni jine hry odpoji tu predchozi).</summary>
		public static void Attach(NumberMatrixGame game)
		{
			if (_attachedGame == game) return;
			// Unsubscribing the previous game keeps its events from being logged against the new
			// _attachedGame.
			if (_attachedGame != null) { _attachedGame.OnGameEnded -= HandleGameEnded; _attachedGame.OnNewGameStarted -= HandleNewGameStarted; }
			_attachedGame = game;
			// A match already running in the newly attached game is not reported as abandoned
			// until that game fires OnNewGameStarted.
			_matchUnfinished = false;
			if (game != null) { game.OnGameEnded += HandleGameEnded; game.OnNewGameStarted += HandleNewGameStarted; }
		}

		private static void HandleNewGameStarted() => _matchUnfinished = true;

		private static void HandleGameEnded(bool playerWon)
		{
			_matchUnfinished = false;
			Record("match_end", ("player_won", playerWon), ("player_score", _attachedGame.PlayerScore), ("cpu_score", _attachedGame.CpuScore));
		}

		/// <summary>Zapise jen nedohrany zapas sledovane hry, a jen jednou.</summary>
		public static void MatchAbandoned(string reason)
		{
			// Clearing the flag before recording makes a repeated call, or a call after the match
			// ended, write nothing.
			if (!_matchUnfinished) return;
			_matchUnfinished = false;
			Record("match_abandoned", ("reason", reason));
		}

		public static void ReplayStarted(string modeName, int levelCount) => Record("replay_started", ("mode", modeName), ("levels", levelCount));

		public static void StoryRunEnded(string mode, bool completedAll, int levelReached, int totalScore) =>
			Record("story_run_ended", ("mode", mode), ("completed_all", completedAll), ("level", levelReached), ("total", totalScore));

		public static void HiScoreSigned(string board, int totalScore, string name) =>
			Record("hiscore_signed", ("board", board), ("total", totalScore), ("name_length", name != null ? name.Length : 0));

		public static void SteamLinkClicked(string source) => Record("store_link_clicked", ("source", source));

		private static void Record(string name, params (string key, object value)[] data)
		{
			if (_consent != Consent.Granted) return;
			// The time is UTC in round-trip "o" format; a data key named "event" or "time"
			// overwrites that entry in the loop below.
			var entry = new Dictionary<string, object> { { "event", name }, { "time", DateTime.UtcNow.ToString("o") } };
			foreach ((string key, object value) in data) entry[key] = value;
			try
			{
				File.AppendAllText(Path.Combine(Application.persistentDataPath, FileName), JsonConvert.SerializeObject(entry) + "\n");
			}
			catch (IOException e)
			{
				Debug.LogWarning("[GameStats] Udalost " + name + " se nezapsala: " + e.Message);
			}
		}

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void ResetOnSessionStart()
		{
			_consent = Consent.Unknown;
			_attachedGame = null;
			_matchUnfinished = false;
		}
	}
}
