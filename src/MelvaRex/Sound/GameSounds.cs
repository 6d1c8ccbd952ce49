// SKELETON: to be implemented (settings issue)
using System;
using UnityEngine;

namespace MelvaRex.Sound
{
	public class GameSounds : ScriptableObject
	{
		public static GameSounds Instance => throw new NotImplementedException();
		public AudioClip menuMusic, boardMusic, uiDenied, uiClick, teleportTransition, splashReveal, menuCursorMoveDefault,
			levelEditorMusic, hudScoreTick, editorCellChange, dialogueClick, creditsMusicSecond, creditsMusic,
			boardCursorMove, boardCursorSelect, boardUltimateBonus, bombExplosion, convertNumbers, cpuTurn, diamondPickup, finishFlag, gameOverScoreTick, hiScoreStamp, kittyPawBonus, lightningStrike, pickupNegative, pickupNeutral, pickupPositive, playerDraw, playerLose, playerTurn, playerWin, swapAxis, teleportCollapse, tntExplosion, ultimateReceived, ultimateUnlockChime;
		public AudioClip MenuCursorMove(MenuCursorSound sound) => throw new NotImplementedException();
	}
}
