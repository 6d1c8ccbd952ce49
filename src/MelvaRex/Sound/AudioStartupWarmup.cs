// SKELETON: to be implemented (settings issue)
using System;

namespace MelvaRex.Sound
{
	public static class AudioStartupWarmup
	{
		public static bool IsReady => throw new NotImplementedException();
		public static bool IsLanguageReady(string language) => throw new NotImplementedException();
		public static bool IsLanguageLoading(string language) => throw new NotImplementedException();
		public static void RequestLanguage(string language) => throw new NotImplementedException();
	}
}
