/*
 * DataModel for a speedup event: an integer speedup price and the player level, stored as a
 * double.
 */
namespace Game.Analytics.Model
{
    public class DDSpeedupDataModel : DataModel
    {
        private int priceSpeedup;
        private double playerLevel;

        public DDSpeedupDataModel(int priceSpeedup, double playerLevel)
        {
            this.priceSpeedup = priceSpeedup;
            this.playerLevel = playerLevel;
        }
    }
}
