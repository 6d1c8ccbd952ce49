/*
 * Turns a four-vertex UI image mesh into a 17 by 11 vertex grid and shifts the grid's vertices
 * along a travelling sine and cosine wave. Callers move the wave with SetTime, which marks the
 * graphic's vertices dirty so Unity rebuilds the mesh and calls ModifyMesh. Setting Amplitude does
 * not trigger a rebuild, so its effect appears at the next SetTime.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Rozvlni obdelnikovy UI Image jako vlajku: ctyruhelnik se rozdeli na mrizku 16x10 a vrcholy
/// se posouvaji postupujici vlnou. Levy okraj a spodni cast zustavaji v klidu.
/// </summary>
[DisallowMultipleComponent]
public sealed class BonusFlagWave : BaseMeshEffect
{
    public float Amplitude { get; set; } = 1f;

    private float _time;

    public void SetTime(float time)
    {
        // Exact comparison: an unchanged time skips the mesh rebuild.
        if (_time == time) return;

        _time = time;
        if (graphic != null) graphic.SetVerticesDirty();
    }

    public override void ModifyMesh(VertexHelper vh)
    {
        // Sliced, tiled or empty images whose vertex count is not four pass through unchanged.
        if (!IsActive() || vh.currentVertCount != 4) return;

        UIVertex vt0 = new UIVertex(), vt1 = new UIVertex(), vt2 = new UIVertex(), vt3 = new UIVertex();
        vh.PopulateUIVertex(ref vt0, 0);
        vh.PopulateUIVertex(ref vt1, 1);
        vh.PopulateUIVertex(ref vt2, 2);
        vh.PopulateUIVertex(ref vt3, 3);

        // Offsets scale with this height. For a 100-unit quad at full amplitude, the peak vertical
        // shift is 4.5 units and the peak horizontal shift is 1.2.
        float quadHeight = vt1.position.y - vt0.position.y;
        vh.Clear();

        for (int yi = 0; yi <= 10; yi++)
        {
            float vy = yi / 10f;
            // Vertices 0 and 1 are read as the left edge and 3 and 2 as the right edge, each from
            // bottom to top.
            UIVertex left = Lerp(vt0, vt1, vy);
            UIVertex right = Lerp(vt3, vt2, vy);

            for (int xi = 0; xi <= 16; xi++)
            {
                float hx = xi / 16f;
                UIVertex vertex = Lerp(left, right, hx);
                // Columns up to hx 0.32 (columns 0 to 5, since 5/16 = 0.3125) get zero amplitude
                // and full amplitude starts near 0.85.
                float hwave = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.32f, .85f, hx));
                float vattach = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.38f, .64f, vy));
                float amp = hwave * vattach;

                // Subtracting hx from the phase makes the crests travel toward larger hx as time
                // grows.
                vertex.position.y += Mathf.Sin(_time * 5.5f - hx * 8f) * quadHeight * .045f * amp * Amplitude;
                vertex.position.x += Mathf.Cos(_time * 5.5f - hx * 8f) * quadHeight * .012f * amp * Amplitude;
                vh.AddVert(vertex);
            }
        }

        for (int yi = 0; yi < 10; yi++)
            for (int xi = 0; xi < 16; xi++)
            {
                // Each row holds 17 vertices, so a + 17 is the vertex above. For yi=1 and xi=2,
                // a=19 and the cell is split into triangles (19,36,37) and (37,20,19).
                int a = yi * 17 + xi;
                vh.AddTriangle(a, a + 17, a + 18);
                vh.AddTriangle(a + 18, a + 1, a);
            }
    }

    private static UIVertex Lerp(UIVertex a, UIVertex b, float t)
    {
        // Channels not interpolated below, such as normals and tangents, are copied from a.
        UIVertex result = a;
        result.position = Vector3.LerpUnclamped(a.position, b.position, t);
        result.uv0 = Vector4.LerpUnclamped(a.uv0, b.uv0, t);
        result.color = Color.LerpUnclamped(a.color, b.color, t);
        return result;
    }
}
