// SKELETON: to be implemented (settings issue)
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MelvaRex.Sound
{
	public static class SpeakerModeOptions
	{
		public static List<AudioSpeakerMode> Available => throw new NotImplementedException();
		public static AudioSpeakerMode Resolve(int stored) => throw new NotImplementedException();
		public static bool IsAuto(int stored) => throw new NotImplementedException();
		public static string Label(AudioSpeakerMode mode) => throw new NotImplementedException();
		public static void Apply(AudioSpeakerMode mode) => throw new NotImplementedException();
	}
}
