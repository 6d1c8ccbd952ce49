// Stand-in for the Unity engine: ScriptableObject, TextAsset and Resources. Text assets and
// ScriptableObject assets are read from the files under the output's Resources/ folder (an asset's
// JSON may name another asset or art by its Resources path); prefabs are those the host registered;
// art that no file holds is a blank placeholder named after its path. Nothing here is Unity's own code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's ScriptableObject, TextAsset and Resources. Resources.Load first checks
    /// host-registered prefabs, then a cache keyed by path and type, and then chooses between a
    /// text asset, a JSON-filled asset and a placeholder according to the requested type. Unlike
    /// Unity, a GameObject or component that is not a registered prefab always loads as null.
    /// </summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Cloner.InitializeSerialized(so);
            so.name = "";
            return so;
        }
    }

    public class TextAsset : Object
    {
        readonly byte[] data;

        public TextAsset(string text) : this(System.Text.Encoding.UTF8.GetBytes(text ?? "")) { }
        internal TextAsset(byte[] data) => this.data = data;

        public string text => System.Text.Encoding.UTF8.GetString(data);
        public byte[] bytes => data;
        public override string ToString() => text;
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone => true;
        public float progress => 1f;
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, Object> Prefabs = new Dictionary<string, Object>();
        static readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();

        internal static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        internal static void Forget() => loaded.Clear();

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path, Type type)
        {
            path = path.Replace('\\', '/').TrimEnd('/');
            if (Prefabs.TryGetValue(path, out Object prefab))
            {
                if (type.IsInstanceOfType(prefab)) return prefab;
                return prefab is GameObject go && typeof(Component).IsAssignableFrom(type) ? go.GetComponent(type) : null;
            }
            if (typeof(GameObject).IsAssignableFrom(type) || typeof(Component).IsAssignableFrom(type)) return null;
            if (loaded.TryGetValue((path, type), out Object cached)) return cached;

            Object result = null;
            string file = FindFile(path);
            if (typeof(TextAsset).IsAssignableFrom(type))
            {
                if (file != null) result = new TextAsset(File.ReadAllBytes(file));
            }
            else if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                if (file != null) result = ReadAsset(File.ReadAllText(file), type);
            }
            else if (type != typeof(Object))
            {
                result = (Object)Activator.CreateInstance(type, true);
            }
            if (result == null) return null;
            result.name = typeof(TextAsset).IsAssignableFrom(type) || typeof(ScriptableObject).IsAssignableFrom(type) ? Path.GetFileName(path) : path;
            loaded[(path, type)] = result;
            return result;
        }

        static string FindFile(string path)
        {
            string dir = Path.GetDirectoryName(Path.Combine(Root, path));
            string stem = Path.GetFileName(path);
            if (dir == null || !Directory.Exists(dir)) return null;
            return Directory.GetFiles(dir).Where(f => Path.GetFileNameWithoutExtension(f) == stem).OrderBy(f => f).FirstOrDefault();
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            path = path.Replace('\\', '/').TrimEnd('/');
            string dir = Path.Combine(Root, path);
            if (typeof(TextAsset).IsAssignableFrom(typeof(T)) || typeof(ScriptableObject).IsAssignableFrom(typeof(T)))
            {
                if (!Directory.Exists(dir)) return new T[0];
                return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f)
                    .Select(f => Path.GetRelativePath(Root, Path.ChangeExtension(f, null)).Replace('\\', '/'))
                    .Distinct().Select(Load<T>).Where(a => a != null).ToArray();
            }
            // For art types, LoadAll gives at most one placeholder from Load, unlike Unity, which
            // returns every matching asset under the folder; for example,
            // LoadAll<AudioClip>("Speech/x") yields one clip named Speech/x.
            T single = Load<T>(path);
            return single == null ? new T[0] : new[] { single };
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Engine.AllObjects().SelectMany(g => new Object[] { g }.Concat(g.components)).Concat(loaded.Values).Concat(Prefabs.Values)
                .Where(o => o != null).OfType<T>().Distinct().ToArray();

        /// <summary>
        /// Unloads nothing and returns an operation that is already done, unlike Unity.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();

        // ---- ScriptableObject assets as JSON ----

        sealed class AssetReferenceConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => typeof(Object).IsAssignableFrom(objectType);

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) =>
                reader.TokenType == JsonToken.String ? Load((string)reader.Value, objectType) : null;

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) =>
                writer.WriteValue(value == null ? null : ((Object)value).name);
        }

        static Object ReadAsset(string json, Type type)
        {
            ScriptableObject asset = ScriptableObject.CreateInstance(type);
            var serializer = JsonSerializer.Create(JsonUtility.AssetSettings(new AssetReferenceConverter()));
            using (var reader = new JsonTextReader(new StringReader(json)))
                serializer.Populate(reader, asset);
            return asset;
        }
    }
}
