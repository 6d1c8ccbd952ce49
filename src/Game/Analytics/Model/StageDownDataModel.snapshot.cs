/*
 * DataModel recording the stage number reached by a stage-down event.
 */
namespace Game.Analytics.Model
{
    public class StageDownDataModel : DataModel
    {
        private int stage;

        public StageDownDataModel(int stage)
        {
            this.stage = stage;
        }
    }
}
