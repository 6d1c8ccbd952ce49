/*
 * Contract for an action performed with an optional completion callback, force-completable or
 * clearable.
 */
namespace MelvaRex.Utils.Actions.Common
{
    using System;

    public interface GameAction
    {
        public void Perform(Action completed = null);

        public void ForceComplete();

        public void Clear();

        public int SetId(int id);
    }
}
