// Stand-in for the Unity engine: one loaded scene that holds every scene object.
// Nothing here is Unity's own code.
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public bool isLoaded => true;
        public string name => "Main";
        public GameObject[] GetRootGameObjects() => Engine.SceneRoots().ToArray();
    }

    public static class SceneManager
    {
        public static int sceneCount => 1;
        public static Scene GetSceneAt(int index) => new Scene();
    }
}
