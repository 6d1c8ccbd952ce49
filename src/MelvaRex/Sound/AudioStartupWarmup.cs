using System.Collections;
using System.Collections.Generic;
using MelvaRex.Utils;
using UnityEngine;

namespace MelvaRex.Sound
{
	/// <summary>
	/// Predem nacte hlasy (Resources/Speech/&lt;jazyk&gt;) zvoleneho jazyka a zvuky hry, aby se pri
	/// prvnim pouziti necekalo. Splash ceka na IsReady; zmena jazyka ceka na IsLanguageReady.
	/// </summary>
	public static class AudioStartupWarmup
	{
		private enum State { Loading, Ready }

		private static readonly Dictionary<string, State> Languages = new Dictionary<string, State>();
		private static readonly List<AudioClip> Loaded = new List<AudioClip>();
		private static Runner _runner;
		private static bool _soundsReady;

		/// <summary>Zvuky hry a hlasy jazyka, ktery je prave nastaveny, jsou nactene.</summary>
		public static bool IsReady
		{
			get
			{
				LocalizationManager localization = Singleton<LocalizationManager>.Instance;
				string language = localization != null ? localization.CurrentLanguage : null;
				if (!_soundsReady || string.IsNullOrEmpty(language)) return false;
				if (!Languages.ContainsKey(language)) RequestLanguage(language);
				return IsLanguageReady(language);
			}
		}

		public static bool IsLanguageReady(string language) => Languages.TryGetValue(language, out State s) && s == State.Ready;

		public static bool IsLanguageLoading(string language) => Languages.TryGetValue(language, out State s) && s == State.Loading;

		/// <summary>Zacne nacitat hlasy jazyka (jednou; dalsi volani nic nedela).</summary>
		public static void RequestLanguage(string language)
		{
			if (string.IsNullOrEmpty(language) || Languages.ContainsKey(language)) return;
			Languages[language] = State.Loading;
			EnsureRunner().StartCoroutine(LoadLanguage(language));
		}

		private static IEnumerator LoadLanguage(string language)
		{
			// Nacita se po snimcich, aby start nezamrzl.
			yield return null;
			Loaded.AddRange(Resources.LoadAll<AudioClip>("Speech/" + language));
			Languages[language] = State.Ready;
		}

		private static IEnumerator LoadSounds()
		{
			yield return null;
			if (GameSounds.Instance == null)
				Debug.LogWarning("[AudioStartupWarmup] Chybi asset Resources/" + GameSounds.ResourcePath + ".");
			_soundsReady = true;
		}

		private static Runner EnsureRunner()
		{
			if (_runner == null)
			{
				var go = new GameObject("AudioStartupWarmup");
				Object.DontDestroyOnLoad(go);
				_runner = go.AddComponent<Runner>();
			}
			return _runner;
		}

		// Zacina hned po nacteni sceny, aby bylo hotovo, nez splash skonci.
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		private static void StartWarmup()
		{
			EnsureRunner().StartCoroutine(LoadSounds());
		}

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void ResetOnSessionStart()
		{
			Languages.Clear();
			Loaded.Clear();
			_runner = null;
			_soundsReady = false;
		}

		private class Runner : MonoBehaviour
		{
		}
	}
}
