/*
 * Compile-time default values for player options, grouped as system, input, display, VHS effect
 * and sound settings, with Auto input and English language preset.
 */
namespace MelvaRex
{
	using Controls;
	using UnityEngine;

	/// <summary>
	/// These are const, so C# copies the values into every compiled caller; changing one requires
	/// rebuilding code that reads it.
	/// </summary>
	public static class OptionsDefaults
	{
		// ---- System ----
		
		public const bool DialogInstantText = false;

		// Mouse (new)
		public const bool SystemCursor      = false;
		public const int CursorStyle 		= 0;

		// Input
		public const InputMode InputMode    = InputMode.Auto;
		
		// Language
		public const string Language        = "en";
		
		// Background
		public const bool FlyingBackground  = true;
		
		// Voices
		public const bool OpponentVoices    = true;
		
		// Auto Advance Chat
		public const bool AutoAdvanceDialogs = false;
		
		// Display
		public const FullScreenMode WindowMode  = FullScreenMode.FullScreenWindow;
		public const bool RunInBackground       = true;
		/// <summary>
		/// If these feed QualitySettings.vSyncCount and Application.targetFrameRate, Unity ignores
		/// the frame-rate target while vsync is nonzero, so the 60 cap matters only once vsync is
		/// 0.
		/// </summary>
		public const int VSyncCount             = 1;
		public const int TargetFrameRate        = 60;
		public const float Brightness           = 1f;
		
		// VHS
		public const bool Vhs               = false;
		public const float VhsColor         = 0.35f;
		public const float VhsNoise         = 0.3f;
		public const float VhsScanlines     = 0.3f;
		public const float VhsScanThickness = 0.2f;
		public const float VhsRoll          = 0.2f;
		public const float VhsTracking      = 0.25f;
		public const float VhsFade          = 0.35f;
		
		// Sound
		public const float MasterVolume     = 1f;
		public const float SfxVolume        = 0.5f;
		public const float MusicVolume      = 0.5f;
		public const float SpeechVolume     = 1f;
		public const bool MuteMusic         = false;
		public const bool MuteSound         = false;
		public const bool MuteSpeech        = false;
		public const bool MuteInBackground  = false;
	}
}
