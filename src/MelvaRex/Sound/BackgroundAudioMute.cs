// SKELETON: to be implemented (settings issue)
using System;

namespace MelvaRex.Sound
{
	public static class BackgroundAudioMute
	{
		public static void Refresh() => throw new NotImplementedException();
	}
}
