/*
 * DataModel recording the stage number reached by a stage-up event.
 */
namespace Game.Analytics.Model
{
    public class StageUpDataModel : DataModel
    {
        private int stage;

        public StageUpDataModel(int stage)
        {
            this.stage = stage;
        }
    }
}
