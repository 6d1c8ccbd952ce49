// Stand-in for the Unity engine: LineRenderer as plain data: it keeps its points and material.
// Nothing is drawn. Nothing here is Unity's own code.
namespace UnityEngine
{
    public sealed class LineRenderer : Behaviour
    {
        [SerializeField] Vector3[] m_Positions = new Vector3[0];
        [SerializeField] Material m_Material;

        /// <summary>The renderer's own material (made on first use when it has none).</summary>
        public Material material
        {
            get => m_Material != null ? m_Material : m_Material = new Material((Shader)null);
            set => m_Material = value;
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index >= m_Positions.Length) System.Array.Resize(ref m_Positions, index + 1);
            m_Positions[index] = position;
        }
    }
}
