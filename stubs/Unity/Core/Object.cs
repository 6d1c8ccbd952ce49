// Stand-in for the Unity engine (UnityEngine.Object): names, the "destroyed equals null" rule,
// Instantiate, Destroy and the scene-wide finders. Nothing here is Unity's own code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int nextId = 1;
        readonly int instanceId = nextId++;
        internal bool destroyed;
        string objectName;

        public string name
        {
            get => this is Component c && c.gameObjectRef != null ? c.gameObjectRef.name : objectName ?? "";
            set
            {
                if (this is Component c && c.gameObjectRef != null) c.gameObjectRef.name = value;
                else objectName = value;
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        // ---- Destroy ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            Engine.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        /// <summary>
        /// The flag is ignored in this stub, so assets are destroyed as well; Unity refuses to
        /// destroy an asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Engine.DestroyNow(obj);

        /// <summary>
        /// Does nothing in this stub; Unity moves the root object into a scene that outlives scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // ---- Instantiate ----

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T clone = (T)Cloner.Clone(original, parent, false);
            Transform t = (clone as GameObject)?.transform ?? (clone as Component)?.transform;
            if (t != null)
            {
                t.position = position;
                t.rotation = rotation;
            }
            return clone;
        }

        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false);

        // ---- Finders (scene objects only) ----

        internal static IEnumerable<Component> SceneComponents(bool includeInactive) =>
            Engine.SceneObjects().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components)
                .Where(c => !c.destroyed);

        public static T FindAnyObjectByType<T>() where T : Object => FindAnyObjectByType<T>(FindObjectsInactive.Exclude);

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
            FindObjectsByType<T>(findObjectsInactive, FindObjectsSortMode.None).FirstOrDefault();

        /// <summary>
        /// Here this takes the first object found, unsorted, like FindAnyObjectByType; Unity
        /// returns the first object in InstanceID order.
        /// </summary>
        public static T FindFirstObjectByType<T>() where T : Object => FindAnyObjectByType<T>();

        /// <summary>
        /// Unity makes this the same as FindFirstObjectByType, sorted by InstanceID.
        /// </summary>
        public static T FindObjectOfType<T>() where T : Object => FindAnyObjectByType<T>();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object =>
            FindAnyObjectByType<T>(includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude);

        /// <summary>
        /// Unity sorts this result by InstanceID; here it keeps scene order.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            FindObjectsByType<T>(includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude, FindObjectsSortMode.None);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
            FindObjectsByType<T>(findObjectsInactive, FindObjectsSortMode.None);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            bool inactive = findObjectsInactive == FindObjectsInactive.Include;
            IEnumerable<Object> found = typeof(GameObject).IsAssignableFrom(typeof(T))
                ? Engine.SceneObjects().Where(g => inactive || g.activeInHierarchy)
                : SceneComponents(inactive);
            T[] result = found.OfType<T>().ToArray();
            if (sortMode == FindObjectsSortMode.InstanceID)
                Array.Sort(result, (a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return result;
        }
    }
}
