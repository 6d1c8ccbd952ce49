/// <summary>
/// Bonusy podle cisel LevelData.*BonusTypeIndex (napoveda bonusu).
/// </summary>
public enum BonusSpell
{
    BiggestNumber = 3,
    Bomb = 4,
    Diamond = 5,
    Tnt = 6,
    Teleport = 7,
}
