// Stand-in for the Unity engine: Mesh, materials and shaders as plain data: they keep what they
// are given; nothing is drawn. Nothing here is Unity's own code.
namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Color32[] colors32 { get; set; } = new Color32[0];
    }
}

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly System.Collections.Generic.Dictionary<string, int> ids = new System.Collections.Generic.Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }
    }

    /// <summary>A material keeps the values set on it; its shader is a placeholder that takes any property.</summary>
    public class Material : Object
    {
        readonly System.Collections.Generic.Dictionary<int, object> values = new System.Collections.Generic.Dictionary<int, object>();

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            foreach (var pair in source.values) values[pair.Key] = pair.Value;
        }

        public Shader shader { get; set; }
        public Vector2 mainTextureScale { get; set; } = new Vector2(1f, 1f);
        public Vector2 mainTextureOffset { get; set; }

        public bool HasProperty(string name) => shader != null;
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;
    }
}
