using MelvaRex.Utils;
using UnityEngine;

namespace MelvaRex.Sound
{
	/// <summary>
	/// Ztlumeni zvuku, kdyz okno hry neni v popredi (nastaveni SETTINGS_MUTE_IN_BACKGROUND).
	/// </summary>
	public static class BackgroundAudioMute
	{
		private static bool _listening;

		/// <summary>Znovu spocita ztlumeni podle nastaveni a toho, zda je okno v popredi.</summary>
		public static void Refresh()
		{
			if (!_listening)
			{
				// Zmena popredi/pozadi okna prepocita ztlumeni sama.
				Application.focusChanged += _ => Refresh();
				_listening = true;
			}
			PersistenceManager persistence = Singleton<PersistenceManager>.Instance;
			bool mute = persistence != null && persistence.Model.SETTINGS_MUTE_IN_BACKGROUND && !Application.isFocused;
			AudioListener.pause = mute;
		}

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void ResetOnSessionStart()
		{
			_listening = false;
		}
	}
}
