/*
 * Reward-collection payload: a reward type string, then common, rare and epic amounts, gems, soft
 * amount and an index. Six of the seven arguments are ints in a fixed order, so swapping two still
 * compiles.
 */
namespace Game.Analytics.Model
{
    public class WinningRushCollectDataModel : DataModel
    {
        private string rewardType;
        private int commonAmount;
        private int rareAmount;
        private int epicAmount;
        private int gemsAmount;
        private int softAmount;
        private int index;

        public WinningRushCollectDataModel(string rewardType, int commonAmount, int rareAmount, int epicAmount, int gemsAmount, int softAmount, int index)
        {
            this.rewardType = rewardType;
            this.commonAmount = commonAmount;
            this.rareAmount = rareAmount;
            this.epicAmount = epicAmount;
            this.gemsAmount = gemsAmount;
            this.softAmount = softAmount;
            this.index = index;
        }
    }
}
