using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Player
{
    /// <summary>
    /// Makes scene objects as the editor would have saved them: UI objects under a parent, and the
    /// serialized references of the game's components filled with child objects of the referenced
    /// types, each named after its field (so `click fieldName` finds it).
    /// </summary>
    public static class SceneBuilder
    {
        /// <summary>A UI object under the parent, stretched over the parent's rectangle.</summary>
        public static GameObject Panel(string name, Transform parent, params Type[] components)
        {
            var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
            var rect = (RectTransform)go.transform;
            if (parent != null) rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
            return go;
        }

        /// <summary>A UI object with one component, under the parent.</summary>
        public static T Add<T>(string name, Transform parent) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            return Make<T>(go);
        }

        /// <summary>A component as the editor sets it up: a button with its image and label, a text field with its text ...</summary>
        public static T Make<T>(GameObject go) where T : Component => (T)Make(go, typeof(T));

        public static Component Make(GameObject go, Type type)
        {
            type = Concrete(type);
            Component existing = go.GetComponent(type);
            if (existing != null) return existing;
            if (typeof(Graphic).IsAssignableFrom(type)) go.AddComponent<CanvasRenderer>();
            bool needsGraphic = typeof(Selectable).IsAssignableFrom(type)
                                || type.GetCustomAttributes<RequireComponent>(true).Any(r => r.m_Type0 == typeof(Graphic));
            if (needsGraphic && go.GetComponent<Graphic>() == null)
                go.AddComponent<Image>();
            Component c = go.AddComponent(type);
            switch (c)
            {
                case Button button:
                    button.targetGraphic = go.GetComponent<Graphic>();
                    Add<TextMeshProUGUI>("Label", go.transform);
                    break;
                case Toggle toggle:
                    toggle.targetGraphic = go.GetComponent<Graphic>();
                    Add<TextMeshProUGUI>("Label", go.transform);
                    break;
                case TMP_InputField input:
                    input.textComponent = Add<TextMeshProUGUI>("Text", go.transform);
                    break;
                case TMP_Dropdown dropdown:
                    dropdown.captionText = Add<TextMeshProUGUI>("Label", go.transform);
                    break;
                case ScrollRect scroll:
                    scroll.viewport = Panel("Viewport", go.transform).GetComponent<RectTransform>();
                    scroll.content = Panel("Content", scroll.viewport).GetComponent<RectTransform>();
                    break;
            }
            return c;
        }

        /// <summary>The type the editor would have put in a field of an abstract type.</summary>
        static Type Concrete(Type type)
        {
            if (type == typeof(TMP_Text)) return typeof(TextMeshProUGUI);
            if (type == typeof(Graphic) || type == typeof(MaskableGraphic)) return typeof(Image);
            if (type == typeof(Selectable)) return typeof(Button);
            return type;
        }

        /// <summary>
        /// Fills each null serialized reference (public or [SerializeField] field of a component or
        /// GameObject type, declared by the game's own classes) with a child object named after the
        /// field; the game components made so get the same, `depth` levels down. Arrays, lists,
        /// assets and art stay as they are: the scene code sets those where the game uses them.
        /// </summary>
        public static void Fill(Component component, int depth = 2)
        {
            if (component == null || depth <= 0) return;
            foreach (FieldInfo field in SerializedReferences(component.GetType()))
            {
                if (field.GetValue(component) is UnityEngine.Object o && o != null) continue;
                Type type = field.FieldType;
                var go = new GameObject(field.Name, typeof(RectTransform));
                go.transform.SetParent(component.transform, false);
                object value;
                if (type == typeof(GameObject)) value = go;
                else if (typeof(Transform).IsAssignableFrom(type)) value = go.transform;
                else value = Make(go, type);
                field.SetValue(component, value);
                if (value is MonoBehaviour child && IsGameType(child.GetType())) Fill(child, depth - 1);
            }
        }

        static bool IsGameType(Type type) => type.Assembly.GetName().Name == "Assembly-CSharp";

        static System.Collections.Generic.IEnumerable<FieldInfo> SerializedReferences(Type type)
        {
            for (Type t = type; t != null && IsGameType(t); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool serialized = (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly;
                    Type ft = f.FieldType;
                    bool reference = ft == typeof(GameObject) || typeof(Component).IsAssignableFrom(ft) && !ft.IsAbstract
                                     || ft == typeof(TMP_Text) || ft == typeof(Graphic) || ft == typeof(MaskableGraphic) || ft == typeof(Selectable);
                    bool collection = typeof(IEnumerable).IsAssignableFrom(ft) && !typeof(Transform).IsAssignableFrom(ft);
                    if (serialized && reference && !collection) yield return f;
                }
        }
    }
}
