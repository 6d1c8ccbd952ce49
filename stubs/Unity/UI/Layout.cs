// Stand-in for the Unity engine: layout components and ScrollRect. Layout settings are kept as
// given; a forced rebuild stacks a vertical group's children and fits its height; a ScrollRect's
// normalized position moves its content against its viewport. Nothing here is Unity's own code.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        float preferredWidth { get; }
        float preferredHeight { get; }
    }

    [System.Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : UIBehaviour
    {
        [SerializeField] RectOffset m_Padding = new RectOffset();
        [SerializeField] float m_Spacing;
        [SerializeField] bool m_ChildScaleHeight;
        [SerializeField] bool m_ReverseArrangement;

        public RectOffset padding { get => m_Padding; set => m_Padding = value; }
        public float spacing { get => m_Spacing; set => m_Spacing = value; }
        public bool childScaleHeight { get => m_ChildScaleHeight; set => m_ChildScaleHeight = value; }
        public bool reverseArrangement { get => m_ReverseArrangement; set => m_ReverseArrangement = value; }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class LayoutElement : UIBehaviour, ILayoutElement
    {
        [SerializeField] bool m_IgnoreLayout;
        [SerializeField] float m_MinWidth = -1f;
        [SerializeField] float m_MinHeight = -1f;
        [SerializeField] float m_PreferredWidth = -1f;
        [SerializeField] float m_PreferredHeight = -1f;

        public bool ignoreLayout { get => m_IgnoreLayout; set => m_IgnoreLayout = value; }
        public float minWidth { get => m_MinWidth; set => m_MinWidth = value; }
        public float minHeight { get => m_MinHeight; set => m_MinHeight = value; }
        public float preferredWidth { get => m_PreferredWidth; set => m_PreferredWidth = value; }
        public float preferredHeight { get => m_PreferredHeight; set => m_PreferredHeight = value; }
    }

    /// <summary>
    /// This stub has no fit settings: its presence alone makes the rebuild below set the height.
    /// Unity's ContentSizeFitter does nothing on an axis left Unconstrained.
    /// </summary>
    public class ContentSizeFitter : UIBehaviour { }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// A VerticalLayoutGroup stacks its active children top down, each at its preferred height,
        /// with its padding and spacing; a ContentSizeFitter beside it takes the height they need.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            var group = layoutRoot.GetComponent<VerticalLayoutGroup>();
            // Only a VerticalLayoutGroup on the root itself is laid out, and groups on its
            // children are not. Unity's rebuild walks the whole subtree, handles horizontal groups
            // too, and applies reverseArrangement, childScaleHeight and child widths, none of
            // which are used here.
            if (group == null || !group.enabled) return;
            float y = group.padding.top;
            int placed = 0;
            for (int i = 0; i < layoutRoot.childCount; i++)
            {
                if (!(layoutRoot.GetChild(i) is RectTransform child) || !child.gameObject.activeSelf) continue;
                var element = child.GetComponent<LayoutElement>();
                if (element != null && element.ignoreLayout) continue;
                if (placed++ > 0) y += group.spacing;
                float height = LayoutUtility.GetPreferredHeight(child);
                child.anchorMin = new Vector2(child.anchorMin.x, 1f);
                child.anchorMax = new Vector2(child.anchorMax.x, 1f);
                child.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
                child.anchoredPosition = new Vector2(child.anchoredPosition.x, -y - (1f - child.pivot.y) * height);
                y += height;
            }
            if (layoutRoot.GetComponent<ContentSizeFitter>() != null)
                layoutRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, y + group.padding.bottom);
        }
    }

    public static class LayoutUtility
    {
        /// <summary>The largest preferred height its layout elements give, else its own height.</summary>
        public static float GetPreferredHeight(RectTransform rect)
        {
            float best = -1f;
            foreach (ILayoutElement e in rect.GetComponents<ILayoutElement>())
                if (!(e is Behaviour b) || b.enabled) best = Mathf.Max(best, e.preferredHeight);
            return best >= 0f ? best : rect.rect.height;
        }
    }

    /// <summary>
    /// This stub does no clipping, unlike Unity's RectMask2D.
    /// </summary>
    public class RectMask2D : UIBehaviour { }

    public class Outline : BaseMeshEffect
    {
        [SerializeField] Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        [SerializeField] Vector2 m_EffectDistance = new Vector2(1f, -1f);

        public Color effectColor { get => m_EffectColor; set => m_EffectColor = value; }
        public Vector2 effectDistance { get => m_EffectDistance; set => m_EffectDistance = value; }
        /// <summary>
        /// The body is empty, so no outline geometry is added. Unity's Outline adds copies of the
        /// mesh offset by effectDistance.
        /// </summary>
        public override void ModifyMesh(VertexHelper vh) { }
    }

    public enum CanvasUpdate { Prelayout = 0, Layout = 1, PostLayout = 2, PreRender = 3, LatePreRender = 4 }

    public class ScrollRect : UIBehaviour
    {
        [SerializeField] RectTransform m_Content;
        [SerializeField] RectTransform m_Viewport;
        [SerializeField] bool m_Vertical = true;
        [SerializeField] float m_ScrollSensitivity = 1f;
        [SerializeField] Scrollbar m_VerticalScrollbar;
        /// <summary>
        /// Velocity is only stored here: no dragging or inertia moves the content, unlike Unity's
        /// ScrollRect.
        /// </summary>
        Vector2 velocityValue;

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public bool vertical { get => m_Vertical; set => m_Vertical = value; }
        public float scrollSensitivity { get => m_ScrollSensitivity; set => m_ScrollSensitivity = value; }
        public Scrollbar verticalScrollbar { get => m_VerticalScrollbar; set => m_VerticalScrollbar = value; }
        public Vector2 velocity { get => velocityValue; set => velocityValue = value; }

        public void StopMovement() => velocityValue = Vector2.zero;

        /// <summary>The canvas update step (layout is not computed here).</summary>
        public void Rebuild(CanvasUpdate executing) { }

        RectTransform ViewRect => m_Viewport != null ? m_Viewport : (RectTransform)transform;

        static float Top(RectTransform r, RectTransform space)
        {
            var corners = new Vector3[4];
            r.GetWorldCorners(corners);
            return space.InverseTransformPoint(corners[1]).y;
        }

        /// <summary>1 with the content's top at the viewport's top, 0 with its bottom at the viewport's bottom.</summary>
        public float verticalNormalizedPosition
        {
            get
            {
                if (m_Content == null) return 0f;
                RectTransform view = ViewRect;
                float hidden = m_Content.rect.height - view.rect.height;
                if (hidden <= 0f) return 1f;
                return 1f - (Top(m_Content, view) - Top(view, view)) / hidden;
            }
            set
            {
                if (m_Content == null) return;
                RectTransform view = ViewRect;
                float hidden = Mathf.Max(0f, m_Content.rect.height - view.rect.height);
                float shift = (1f - value) * hidden - (Top(m_Content, view) - Top(view, view));
                m_Content.anchoredPosition += new Vector2(0f, shift);
                if (m_VerticalScrollbar != null) m_VerticalScrollbar.SetValueWithoutNotify(value);
            }
        }
    }
}
