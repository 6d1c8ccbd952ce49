// Stand-in for the Unity engine: Canvas, CanvasGroup, CanvasRenderer, Camera and
// RectTransformUtility. Nothing is drawn: a canvas's world space is its screen space (pixels from
// the bottom left), so screen points and world points are the same here. Nothing here is Unity's
// own code.
using System.Linq;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        [SerializeField] RenderMode m_RenderMode;
        [SerializeField] int m_SortingOrder;
        [SerializeField] Camera m_Camera;
        [SerializeField] float m_ScaleFactor = 1f;

        public RenderMode renderMode { get => m_RenderMode; set => m_RenderMode = value; }
        public int sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }
        public Camera worldCamera { get => m_Camera; set => m_Camera = value; }
        public float scaleFactor { get => m_ScaleFactor; set => m_ScaleFactor = value; }

        /// <summary>The outermost canvas this one lies in (itself when it lies in none).</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas[] canvases = GetComponentsInParent<Canvas>(true);
                return canvases[canvases.Length - 1];
            }
        }

        public static void ForceUpdateCanvases() { }

        /// <summary>The sorting order that an object draws with: its root canvas's.</summary>
        internal static int SortingOrderOf(GameObject go)
        {
            Canvas canvas = go.GetComponentInParent<Canvas>();
            return canvas != null ? canvas.rootCanvas.sortingOrder : 0;
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        [SerializeField] float m_Alpha = 1f;
        [SerializeField] bool m_Interactable = true;
        [SerializeField] bool m_BlocksRaycasts = true;

        public float alpha { get => m_Alpha; set => m_Alpha = Mathf.Clamp01(value); }
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public bool blocksRaycasts { get => m_BlocksRaycasts; set => m_BlocksRaycasts = value; }

        /// <summary>The enabled groups on the object and its parents.</summary>
        static System.Collections.Generic.IEnumerable<CanvasGroup> GroupsOver(GameObject go) =>
            go.GetComponentsInParent<CanvasGroup>(true).Where(g => g.enabled);

        internal static bool BlocksRaycasts(GameObject go) => GroupsOver(go).All(g => g.blocksRaycasts);
        internal static bool AllowsInteraction(GameObject go) => GroupsOver(go).All(g => g.interactable);
        internal static float Alpha(GameObject go) => GroupsOver(go).Aggregate(1f, (a, g) => a * g.alpha);
    }

    public sealed class CanvasRenderer : Component
    {
        Color color = Color.white;

        public void SetColor(Color color) => this.color = color;
        public Color GetColor() => color;
        public void SetAlpha(float alpha) => color.a = alpha;
        public float GetAlpha() => color.a;
    }

    public sealed class Camera : Behaviour
    {
        [SerializeField] Color m_BackgroundColor = Color.black;

        /// <summary>The first enabled camera of the scene.</summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);

        public Color backgroundColor { get => m_BackgroundColor; set => m_BackgroundColor = value; }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => worldPoint;

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local);
            return rect.rect.Contains(local);
        }
    }
}
