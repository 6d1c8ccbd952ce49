// Stand-in for the Unity engine: what the host uses to tell apart objects of one name (the cells
// and palette tiles that the level editor makes from one prefab). Nothing here is Unity's own code.
using System.Linq;

namespace UnityEngine
{
    public static partial class EngineHost
    {
        /// <summary>The n-th (from 1) active object of that name, top of the hierarchy first; null when there are fewer.</summary>
        public static GameObject FindNth(string name, int n) =>
            Engine.SceneRoots().SelectMany(root => root.Subtree())
                .Where(g => g.name == name && g.activeInHierarchy).Skip(n - 1).FirstOrDefault();
    }
}
