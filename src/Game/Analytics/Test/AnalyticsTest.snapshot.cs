/*
 * MonoBehaviour that runs its private Test method from Unity's Start callback.
 */
namespace Game.Analytics.Test
{
    using UnityEngine;

    public class AnalyticsTest : MonoBehaviour
    {
        public void Start()
        {
            Test();
        }

        private void Test()
        {
        }
    }
}
