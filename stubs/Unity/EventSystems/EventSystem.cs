// Stand-in for the Unity engine: the event system. EventSystem.current keeps the selected object
// and raycasts over the active raycast targets of the UI under a screen point (a canvas's world
// space is its screen space here); events reach the handler interfaces through ExecuteEvents,
// which the host's click uses. Nothing here is Unity's own code.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnDestroy() { }
        public virtual bool IsActive() => isActiveAndEnabled;
        public bool IsDestroyed() => this == null;
    }

    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is dropped here; Unity's BaseEventData keeps it and reads the
        /// selected object through it.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 position { get; set; }
        public Vector2 scrollDelta { get; set; }
        public InputButton button { get; set; }
        public int clickCount { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
    }

    /// <summary>Hands an event to the handlers on an object (the event system's part; the game does not call it).</summary>
    internal static class ExecuteEvents
    {
        internal delegate void EventFunction<in T>(T handler, BaseEventData eventData);

        static List<T> Handlers<T>(GameObject target) where T : IEventSystemHandler =>
            target == null ? new List<T>() : target.GetComponents<T>().Where(h => !(h is Behaviour b) || b.isActiveAndEnabled).ToList();

        internal static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            List<T> handlers = Handlers<T>(target);
            foreach (T h in handlers)
            {
                try
                {
                    functor(h, eventData);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            return handlers.Count > 0;
        }

        internal static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
                if (Handlers<T>(t.gameObject).Count > 0) return t.gameObject;
            return null;
        }

        /// <summary>Runs the handlers of the first object, from root up its parents, that has any.</summary>
        internal static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            GameObject handler = GetEventHandler<T>(root);
            if (handler != null) Execute(handler, eventData, functor);
            return handler;
        }

        internal static EventFunction<IPointerEnterHandler> pointerEnterHandler => (h, e) => h.OnPointerEnter((PointerEventData)e);
        internal static EventFunction<IPointerExitHandler> pointerExitHandler => (h, e) => h.OnPointerExit((PointerEventData)e);
        internal static EventFunction<IPointerDownHandler> pointerDownHandler => (h, e) => h.OnPointerDown((PointerEventData)e);
        internal static EventFunction<IPointerClickHandler> pointerClickHandler => (h, e) => h.OnPointerClick((PointerEventData)e);
        internal static EventFunction<ISelectHandler> selectHandler => (h, e) => h.OnSelect(e);
        internal static EventFunction<IDeselectHandler> deselectHandler => (h, e) => h.OnDeselect(e);
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();

        /// <summary>The first enabled event system.</summary>
        public static EventSystem current
        {
            get
            {
                systems.RemoveAll(s => s == null);
                return systems.Count > 0 ? systems[0] : null;
            }
        }

        [SerializeField] bool m_sendNavigationEvents = true;
        GameObject selected;
        bool selecting;

        /// <summary>
        /// Only stored here, as no navigation events are sent; in Unity it decides whether move,
        /// submit and cancel events go out.
        /// </summary>
        public bool sendNavigationEvents { get => m_sendNavigationEvents; set => m_sendNavigationEvents = value; }
        public GameObject currentSelectedGameObject => selected;

        protected virtual void OnEnable() => systems.Add(this);
        protected virtual void OnDisable() => systems.Remove(this);

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            // A selection made while another is in progress is ignored silently here, where Unity
            // logs an error before returning.
            if (selecting || selected == this.selected) return;
            selecting = true;
            try
            {
                ExecuteEvents.Execute(this.selected, pointer, ExecuteEvents.deselectHandler);
                this.selected = selected;
                ExecuteEvents.Execute(selected, pointer, ExecuteEvents.selectHandler);
            }
            finally
            {
                selecting = false;
            }
        }

        /// <summary>Raycast targets under the point, the front-most first.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            // Every active raycast target in the scene can be hit here, with no GraphicRaycaster
            // needed on its canvas; in Unity only the registered raycasters gather hits, so a
            // canvas without one takes no clicks.
            raycastResults.Clear();
            Vector2 point = eventData.position;
            var hits = new List<(Graphic g, int order, int depth)>();
            int depth = 0;
            foreach (GameObject root in Engine.SceneRoots())
                foreach (GameObject g in root.Subtree())
                {
                    depth++;
                    if (!g.activeInHierarchy) continue;
                    foreach (Graphic graphic in g.GetComponents<Graphic>())
                        if (graphic.raycastTarget && graphic.isActiveAndEnabled && CanvasGroup.BlocksRaycasts(g)
                            && RectTransformUtility.RectangleContainsScreenPoint(graphic.rectTransform, point, null))
                            hits.Add((graphic, Canvas.SortingOrderOf(g), depth));
                }
            foreach (var hit in hits.OrderByDescending(h => h.order).ThenByDescending(h => h.depth))
                raycastResults.Add(new RaycastResult { gameObject = hit.g.gameObject });
        }
    }
}
