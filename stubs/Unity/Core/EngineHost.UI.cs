// Stand-in for the Unity engine: what the host does with the UI in place of a mouse, a keyboard
// and a screen: a click on an object as the event system delivers it, typing into the selected
// input field, the texts that can be seen. Nothing here is Unity's own code.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static partial class EngineHost
    {
        static readonly List<GameObject> hovered = new List<GameObject>();

        /// <summary>
        /// A left click on the object, as the event system delivers it: pointer enter (to the object
        /// and its parents, exit to what the pointer left), down and click (each to the nearest
        /// object up the parents that handles it; the click only when that is the object pressed).
        /// False, with nothing sent, when there is no event system, the object is not active, or a
        /// CanvasGroup over it lets no raycast or no interaction through.
        /// </summary>
        public static bool Click(GameObject target)
        {
            EventSystem system = EventSystem.current;
            if (system == null || target == null || !target.activeInHierarchy
                || !CanvasGroup.BlocksRaycasts(target) || !CanvasGroup.AllowsInteraction(target))
                return false;

            var data = new PointerEventData(system)
            {
                button = PointerEventData.InputButton.Left, clickCount = 1,
                position = target.transform is RectTransform rt ? (Vector2)rt.TransformPoint(rt.rect.center) : (Vector2)target.transform.position,
            };

            List<GameObject> chain = new List<GameObject>();
            for (Transform t = target.transform; t != null; t = t.parent) chain.Add(t.gameObject);
            foreach (GameObject left in hovered.Where(g => !chain.Contains(g)).ToList())
                ExecuteEvents.Execute(left, data, ExecuteEvents.pointerExitHandler);
            foreach (GameObject entered in chain.Where(g => !hovered.Contains(g)).ToList())
                ExecuteEvents.Execute(entered, data, ExecuteEvents.pointerEnterHandler);
            hovered.Clear();
            hovered.AddRange(chain);

            // A press on something that is not the selected object's handler drops the selection.
            if (ExecuteEvents.GetEventHandler<ISelectHandler>(target) != system.currentSelectedGameObject)
                system.SetSelectedGameObject(null, data);
            GameObject press = ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerDownHandler)
                ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
            if (press != null && press == ExecuteEvents.GetEventHandler<IPointerClickHandler>(target))
                ExecuteEvents.Execute(press, data, ExecuteEvents.pointerClickHandler);
            return true;
        }

        /// <summary>Types the text into the selected input field; false when no field has the focus.</summary>
        public static bool Type(string text)
        {
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            TMP_InputField field = selected != null ? selected.GetComponent<TMP_InputField>() : null;
            if (field == null || !field.isFocused) return false;
            foreach (char c in text) field.Append(c);
            return true;
        }

        /// <summary>
        /// The texts that can be seen: active, enabled text components with some text and an alpha
        /// above zero (with the CanvasGroups over them), not wholly outside a RectMask2D over them,
        /// top to bottom, then left to right.
        /// </summary>
        public static IReadOnlyList<string> VisibleTexts()
        {
            var found = new List<(Vector3 at, int order, string text)>();
            int order = 0;
            foreach (GameObject root in Engine.SceneRoots())
                foreach (GameObject g in root.Subtree())
                {
                    order++;
                    if (!g.activeInHierarchy || Clipped(g)) continue;
                    foreach (Graphic graphic in g.GetComponents<Graphic>().Where(x => x.enabled))
                    {
                        string text = graphic is TMP_Text tmp ? tmp.GetParsedText()
                            : graphic is Text plain ? TextLayout.Plain(plain.text, true) : null;
                        if (string.IsNullOrWhiteSpace(text) || graphic.color.a * CanvasGroup.Alpha(g) <= 0f) continue;
                        found.Add((g.transform.position, order, text));
                    }
                }
            return found.OrderByDescending(f => Mathf.Round(f.at.y)).ThenBy(f => f.at.x).ThenBy(f => f.order)
                .Select(f => f.text).ToList();
        }

        /// <summary>Whether a RectMask2D over the object leaves none of its rectangle to be seen.</summary>
        static bool Clipped(GameObject g)
        {
            if (!(g.transform is RectTransform rect)) return false;
            var (min, max) = WorldBounds(rect);
            for (Transform t = rect.parent; t != null; t = t.parent)
            {
                RectMask2D mask = t.GetComponent<RectMask2D>();
                if (mask == null || !mask.enabled || !(t is RectTransform area)) continue;
                var (areaMin, areaMax) = WorldBounds(area);
                if (max.x <= areaMin.x || min.x >= areaMax.x || max.y <= areaMin.y || min.y >= areaMax.y) return true;
            }
            return false;
        }

        static (Vector2 min, Vector2 max) WorldBounds(RectTransform rect)
        {
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            Vector2 min = corners[0], max = corners[0];
            foreach (Vector3 c in corners)
            {
                min = Vector2.Min(min, c);
                max = Vector2.Max(max, c);
            }
            return (min, max);
        }

        /// <summary>A listener as the editor wires it: kept with the event, so Instantiate copies it.</summary>
        public static void AddPersistentListener(UnityEvent unityEvent, UnityAction call)
        {
            if (!(call.Target is Object target)) throw new ArgumentException("A persistent listener calls a method of an Object.");
            unityEvent.persistentCalls.Add(new PersistentCall { target = target, methodName = call.Method.Name });
        }
    }
}
