/*
 * Nested data types for the partial NumberMatrixGame component: serializable cursor colour
 * settings, a tally of a bomb blast, an AI move evaluation, a record of one move, a pending matrix
 * bonus and a result pose, plus enums for axis, starting player, difficulty, CPU reactions and
 * turn phases. They carry data only and have no methods apart from constructors.
 */
using System.Collections.Generic;
using UnityEngine;

public partial class NumberMatrixGame : MonoBehaviour
{
    [System.Serializable]
    public class CursorColorStyle
    {
        public CursorColorMode mode;
        public Color baseColor;
        public Color pulseFlashColor = Color.white;
        public float rainbowSpeed = 0.6f;

        /// <summary>
        /// Both constructors set the colours explicitly, because a Color field left at its default
        /// would be (0,0,0,0), which is transparent black.
        /// </summary>
        public CursorColorStyle()
        {
            baseColor = Color.white;
            pulseFlashColor = Color.white;
        }

        /// <summary>
        /// Only the base colour comes from the caller; the pulse flash colour still starts white.
        /// </summary>
        public CursorColorStyle(Color initialBaseColor)
        {
            baseColor = initialBaseColor;
            pulseFlashColor = Color.white;
        }
    }

    private class BombBlastStats
    {
        public int CellsDestroyed;
        public int ScoreGained;
        /// <summary>
        /// Readonly fixes only the list reference; bonuses are appended to this one list over the
        /// blast.
        /// </summary>
        public readonly List<PendingMatrixBonus> MatrixBonuses = new List<PendingMatrixBonus>();
    }

    private struct AiMoveResult
    {
        public float gain;
        public bool finish;
        public bool keepTurn;
        public int portal;
    }

    public enum AxisAssignment
    {
        PlayerHorizontal,
        PlayerVertical,
        Random
    }

    public enum CpuReaction
    {
        Idea,
        Laugh
    }

    public enum CursorColorMode
    {
        Solid,
        Pulse,
        Rainbow
    }

    public enum Difficulty
    {
        BABY,
        EASY,
        NORMAL,
        HARD
    }

    private struct MoveRecord
    {
        public bool wasPlayer;
        public int row;
        public int column;
        public int cellValue;
        public int scoreToAdd;
        public bool wasBomb;
        public bool wasDiamond;
        public bool wasUltimate;
        public bool wasUltimateAbility;
        public string abilityName;
        public int bombDestroyed;
        public int bombGained;
        public bool wasTnt;
        public bool wasTeleport;
        public int matrixEffectBonus;
    }

    private struct PendingMatrixBonus
    {
        public int type;
        public int row;
        public int column;
    }

    private struct ResultRestPose
    {
        public Vector2 position;
        public Vector2 size;
        public Vector3 scale;
        public Quaternion rotation;
    }

    public enum StartPlayer
    {
        Player,
        CPU,
        Random
    }

    public enum TurnPhase
    {
        Intro,
        Selecting,
        Resolving
    }
}
