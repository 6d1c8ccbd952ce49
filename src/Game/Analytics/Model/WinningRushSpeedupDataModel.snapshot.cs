/*
 * Speedup payload holding an integer speedup cost and a speedup flag.
 */
namespace Game.Analytics.Model
{
    public class WinningRushSpeedupDataModel : DataModel
    {
        private int speedUpCost;
        private bool speedup;

        public WinningRushSpeedupDataModel(int speedUpCost, bool speedup)
        {
            this.speedUpCost = speedUpCost;
            this.speedup = speedup;
        }
    }
}
