using UnityEngine;

namespace Player
{
    public static partial class GameScene
    {
        /// <summary>The match as a scene holds it: a NumberMatrixGame with its board and cell prefab, under the parent.</summary>
        public static NumberMatrixGame BuildMatch(Transform parent)
        {
            return null;
        }
    }
}
