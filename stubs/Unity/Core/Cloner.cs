// Stand-in for the Unity engine: Instantiate. The copy gets new components with the serialized
// fields copied; references that point into the copied hierarchy point into the copy, others stay.
// Fields that are not serialized keep their initializers. Nothing here is Unity's own code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            switch (original)
            {
                case GameObject go:
                    return CloneHierarchy(go, parent, worldPositionStays, out _);
                case Component c:
                    CloneHierarchy(c.gameObject, parent, worldPositionStays, out Dictionary<Object, Object> map);
                    return map[c];
                default:
                    var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                    CopyFields(original, copy, new Dictionary<Object, Object>());
                    copy.name = original.name + "(Clone)";
                    return copy;
            }
        }

        static GameObject CloneHierarchy(GameObject source, Transform parent, bool worldPositionStays, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>();
            bool wasLoading = Engine.loading;
            Engine.loading = true;
            GameObject root;
            try
            {
                root = CloneObject(source, null, map);
                root.name = source.name + "(Clone)";
                foreach (var pair in map.Where(p => p.Key is Component).ToList())
                    CopyFields(pair.Key, pair.Value, map);
                if (parent != null) root.transform.SetParent(parent, worldPositionStays);
            }
            finally
            {
                Engine.loading = wasLoading;
            }
            if (!wasLoading)
                foreach (GameObject g in root.Subtree().ToList())
                    foreach (Component c in g.components.ToList())
                        if (g.IsLive) Engine.Wake(c);
            return root;
        }

        static GameObject CloneObject(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            bool rect = source.transform is RectTransform;
            var copy = rect ? new GameObject(source.name, typeof(RectTransform)) : new GameObject(source.name);
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.SetActiveSilently(source.activeSelf);
            // Only the active state, the layer, the transform and the components carry over to the
            // copy, so the tag is not copied, while Unity's Instantiate gives the copy the
            // original's tag.
            copy.layer = source.layer;
            if (parent != null) copy.transform.SetParent(parent, false);
            CopyTransform(source.transform, copy.transform);
            foreach (Component c in source.components.Where(c => !(c is Transform) && !c.destroyed).ToList())
            {
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(cc);
                if (c is Behaviour b) ((Behaviour)cc).SetEnabledSilently(b.enabled);
                map[c] = cc;
            }
            foreach (Transform child in source.transform.children.ToList())
                CloneObject(child.gameObject, copy.transform, map);
            return copy;
        }

        static void CopyTransform(Transform s, Transform d)
        {
            if (s is RectTransform rs && d is RectTransform rd)
            {
                rd.anchorMin = rs.anchorMin;
                rd.anchorMax = rs.anchorMax;
                rd.pivot = rs.pivot;
                rd.sizeDelta = rs.sizeDelta;
                rd.anchoredPosition3D = rs.anchoredPosition3D;
            }
            else d.localPosition = s.localPosition;
            d.localRotation = s.localRotation;
            d.localScale = s.localScale;
        }

        /// <summary>
        /// What deserializing a fresh object gives in Unity: serialized arrays and lists are empty,
        /// strings empty and [Serializable] class fields hold an instance (to a limited depth).
        /// </summary>
        internal static void InitializeSerialized(object target, int depth = 0)
        {
            // Nested [Serializable] instances stop being created past depth 7 in this stub, so
            // fields deeper than that stay null; Unity's serializer goes down to a depth of 10.
            if (depth > 7) return;
            foreach (FieldInfo f in JsonUtility.SerializedFields(target.GetType()))
            {
                Type t = f.FieldType;
                if (f.GetValue(target) != null || typeof(Object).IsAssignableFrom(t) || t.IsValueType || t.IsAbstract) continue;
                object value = t == typeof(string) ? "" : t.IsArray ? Array.CreateInstance(t.GetElementType(), 0) : Activator.CreateInstance(t, true);
                if (!t.IsArray && !(value is IList) && !(value is string)) InitializeSerialized(value, depth + 1);
                f.SetValue(target, value);
            }
        }

        static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in JsonUtility.SerializedFields(source.GetType()))
                f.SetValue(target, CopyValue(f.GetValue(source), f.FieldType, map));
        }

        static object CopyValue(object value, Type type, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _:
                    return value;
                case Array array:
                    Type elementType = type.GetElementType() ?? typeof(object);
                    Array a = Array.CreateInstance(elementType, array.Length);
                    for (int i = 0; i < array.Length; i++) a.SetValue(CopyValue(array.GetValue(i), elementType, map), i);
                    return a;
                case IList list when type.IsGenericType:
                    Type itemType = type.GetGenericArguments()[0];
                    var copy = (IList)Activator.CreateInstance(type);
                    foreach (object item in list) copy.Add(CopyValue(item, itemType, map));
                    return copy;
            }
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum) return value;
            object clone = Activator.CreateInstance(t, true);
            CopyFields(value, clone, map);
            return clone;
        }
    }
}
