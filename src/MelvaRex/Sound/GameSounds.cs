/*
 * Holds every music and effect clip the game plays in one ScriptableObject asset, reached through
 * the static Instance, which loads it from Resources on first use and keeps it cached.
 * AudioStartupWarmup reads Instance during startup so the asset is loaded before the splash ends,
 * and it logs a warning when the asset is absent. MenuCursorMove picks a per-menu cursor sound and
 * otherwise falls back to a shared default.
 */
using UnityEngine;

namespace MelvaRex.Sound
{
	/// <summary>
	/// Vsechny zvuky a hudba hry na jednom miste: asset Resources/Game/GameSounds.
	/// </summary>
	[CreateAssetMenu(fileName = "GameSounds", menuName = "MelvaRex/Game Sounds")]
	public class GameSounds : ScriptableObject
	{
		public const string ResourcePath = "Game/GameSounds";

		private static GameSounds _instance;

		public static GameSounds Instance
		{
			get
			{
				// A failed load leaves _instance null, so each later read tries Resources.Load
				// again rather than caching the miss.
				if (_instance == null)
					_instance = Resources.Load<GameSounds>(ResourcePath);
				return _instance;
			}
		}

		[Header("Hudba")]
		public AudioClip menuMusic;
		public AudioClip boardMusic;
		public AudioClip levelEditorMusic;
		public AudioClip creditsMusic;
		public AudioClip creditsMusicSecond;

		[Header("UI")]
		public AudioClip uiClick;
		public AudioClip uiDenied;
		public AudioClip dialogueClick;
		public AudioClip splashReveal;
		public AudioClip teleportTransition;
		public AudioClip editorCellChange;
		public AudioClip hudScoreTick;

		[Header("Kurzor menu")]
		public AudioClip menuCursorMoveDefault;
		[Tooltip("Zvuk pohybu kurzoru podle menu (poradi MenuCursorSound); prazdne misto = vychozi zvuk.")]
		public AudioClip[] menuCursorMoves;

		[Header("Hra")]
		public AudioClip boardCursorMove;
		public AudioClip boardCursorSelect;
		public AudioClip pickupPositive;
		public AudioClip pickupNegative;
		public AudioClip pickupNeutral;
		public AudioClip playerTurn;
		public AudioClip cpuTurn;
		public AudioClip playerWin;
		public AudioClip playerLose;
		public AudioClip playerDraw;
		public AudioClip gameOverScoreTick;
		public AudioClip hiScoreStamp;

		[Header("Bonusy")]
		public AudioClip boardUltimateBonus;
		public AudioClip bombExplosion;
		public AudioClip tntExplosion;
		public AudioClip diamondPickup;
		public AudioClip swapAxis;
		public AudioClip finishFlag;
		public AudioClip convertNumbers;
		public AudioClip kittyPawBonus;
		public AudioClip lightningStrike;
		public AudioClip teleportCollapse;
		public AudioClip ultimateUnlockChime;
		public AudioClip ultimateReceived;

		public AudioClip MenuCursorMove(MenuCursorSound sound)
		{
			int index = (int)sound;
			// The enum value is the array index: with a two-element array, value 3 gives null
			// here, as does an empty slot, and both fall back to menuCursorMoveDefault.
			AudioClip clip = menuCursorMoves != null && index < menuCursorMoves.Length ? menuCursorMoves[index] : null;
			return clip != null ? clip : menuCursorMoveDefault;
		}
	}
}
