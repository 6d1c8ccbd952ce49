namespace MelvaRex.Board
{
    /// <summary>
    /// Hodnoty pole bonusTypes hraci desky: -1 = bez bonusu, jinak cislo bonusu (LevelData.*BonusTypeIndex).
    /// </summary>
    public static class BonusCell
    {
        public const int None = -1;
        public const int Ultimate = LevelData.UltimateBonusTypeIndex;
        public const int Teleport = LevelData.TeleportBonusTypeIndex;
    }
}
