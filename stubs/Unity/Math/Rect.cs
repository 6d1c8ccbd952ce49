// Stand-in for the Unity engine: Rect. Nothing here is Unity's own code.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Rect : IEquatable<Rect>
    {
        float xValue, yValue, widthValue, heightValue;

        public Rect(float x, float y, float width, float height)
        {
            xValue = x;
            yValue = y;
            widthValue = width;
            heightValue = height;
        }

        public float x { get => xValue; set => xValue = value; }
        public float y { get => yValue; set => yValue = value; }
        public float width { get => widthValue; set => widthValue = value; }
        public float height { get => heightValue; set => heightValue = value; }
        /// <summary>
        /// These four are read-only in this stub, while Unity's Rect lets each be set (in Unity,
        /// setting xMin keeps xMax where it is and changes the width).
        /// </summary>
        public float xMin => xValue;
        public float yMin => yValue;
        public float xMax => xValue + widthValue;
        public float yMax => yValue + heightValue;
        public Vector2 position => new Vector2(xValue, yValue);
        public Vector2 size => new Vector2(widthValue, heightValue);
        public Vector2 center => new Vector2(xValue + widthValue / 2f, yValue + heightValue / 2f);
        public Vector2 min => new Vector2(xMin, yMin);
        public Vector2 max => new Vector2(xMax, yMax);

        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
        public bool Contains(Vector3 p) => Contains((Vector2)p);

        public bool Equals(Rect o) => xValue.Equals(o.xValue) && yValue.Equals(o.yValue) && widthValue.Equals(o.widthValue) && heightValue.Equals(o.heightValue);
        public override bool Equals(object obj) => obj is Rect r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(xValue, yValue, widthValue, heightValue);
        public static bool operator ==(Rect a, Rect b) => a.Equals(b);
        public static bool operator !=(Rect a, Rect b) => !a.Equals(b);
        public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 size;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

    }
}
