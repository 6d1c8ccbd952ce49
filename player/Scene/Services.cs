using MelvaRex.Utils.Actions;
using MelvaRex.Utils.TimeUtil;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Player
{
    public static partial class GameScene
    {
        /// <summary>The scene's service objects: the singletons and the event system.</summary>
        private static void BuildServices()
        {
            new GameObject("ActionManager").AddComponent<ActionManager>();
            new GameObject("TimeManager").AddComponent<TimeManager>();
            new GameObject("EventSystem").AddComponent<EventSystem>();
        }
    }
}
