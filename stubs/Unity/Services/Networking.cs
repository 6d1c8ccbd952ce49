// Stand-in for the Unity engine's UnityWebRequest: there is no network here, so every request
// ends at once with a connection error. Nothing here is Unity's own code.
namespace UnityEngine.Networking
{
    public class UnityWebRequest
    {
        public bool isDone { get; private set; }
        public bool isNetworkError => isDone;
        public bool isHttpError => false;
        public string error => isDone ? "Cannot connect to destination host" : null;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            isDone = true;
            return new UnityWebRequestAsyncOperation();
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest();
    }

    public static class DownloadHandlerTexture
    {
        /// <summary>A failed request has no texture.</summary>
        public static Texture2D GetContent(UnityWebRequest www) => null;
    }
}
