/// <summary>
/// Druhy bonusovych poli podle cisel LevelData.*BonusTypeIndex. Druha jmena (BombTrigger ...)
/// pouziva BonusIdleAnimation pro tytez bonusy.
/// </summary>
public enum BonusType
{
    Swap = LevelData.SwapBonusTypeIndex,
    Ultimate = LevelData.UltimateBonusTypeIndex,
    Bomb = LevelData.BombBonusTypeIndex,
    Diamond = LevelData.DiamondBonusTypeIndex,
    Tnt = LevelData.TntBonusTypeIndex,
    Teleport = LevelData.TeleportBonusTypeIndex,
    Lightning = LevelData.LightningBonusTypeIndex,
    Finish = LevelData.FinishBonusTypeIndex,
    Convert = LevelData.ConvertBonusTypeIndex,
    Paw = LevelData.PawBonusTypeIndex,

    FireballTrigger = Ultimate,
    BombTrigger = Bomb,
    DiamondSpawn = Diamond,
    TntTrigger = Tnt,
    LightningDestroy = Lightning,
    FixedFlag = Finish,
    MagicWand = Convert,
    CatPaw = Paw,
}
