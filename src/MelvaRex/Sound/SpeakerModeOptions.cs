using System.Collections.Generic;
using UnityEngine;

namespace MelvaRex.Sound
{
	/// <summary>
	/// Volby rezimu reproduktoru nad AudioSettings. Ulozena hodnota 0 = automaticky (co umi vystup),
	/// jinak cislo AudioSpeakerMode.
	/// </summary>
	public static class SpeakerModeOptions
	{
		private static readonly AudioSpeakerMode[] Modes =
		{
			AudioSpeakerMode.Mono, AudioSpeakerMode.Stereo, AudioSpeakerMode.Quad,
			AudioSpeakerMode.Surround, AudioSpeakerMode.Mode5point1, AudioSpeakerMode.Mode7point1,
		};

		/// <summary>Rezimy, ktere vystupni zarizeni zvladne (az po jeho nejvyssi).</summary>
		public static List<AudioSpeakerMode> Available
		{
			get
			{
				var list = new List<AudioSpeakerMode>();
				foreach (AudioSpeakerMode mode in Modes)
					if (mode <= AudioSettings.driverCapabilities)
						list.Add(mode);
				return list;
			}
		}

		public static bool IsAuto(int stored) => !Available.Contains((AudioSpeakerMode)stored);

		/// <summary>Ulozena hodnota jako rezim; automaticky nebo nedostupny rezim = co umi vystup.</summary>
		public static AudioSpeakerMode Resolve(int stored) =>
			IsAuto(stored) ? AudioSettings.driverCapabilities : (AudioSpeakerMode)stored;

		public static string Label(AudioSpeakerMode mode)
		{
			switch (mode)
			{
				case AudioSpeakerMode.Mono: return "Mono";
				case AudioSpeakerMode.Stereo: return "Stereo";
				case AudioSpeakerMode.Quad: return "Quad";
				case AudioSpeakerMode.Surround: return "Surround";
				case AudioSpeakerMode.Mode5point1: return "5.1";
				case AudioSpeakerMode.Mode7point1: return "7.1";
				default: return mode.ToString();
			}
		}

		/// <summary>Prepne zvukovy vystup; beze zmeny rezimu se nic nerestartuje.</summary>
		public static void Apply(AudioSpeakerMode mode)
		{
			AudioConfiguration config = AudioSettings.GetConfiguration();
			if (config.speakerMode == mode) return;
			config.speakerMode = mode;
			AudioSettings.Reset(config);
		}
	}
}
