// Stand-in for the Unity engine: the inspector's Space attribute (changes nothing here).
// Nothing here is Unity's own code.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class SpaceAttribute : PropertyAttribute
    {
        public readonly float height;
        public SpaceAttribute(float height) => this.height = height;
    }
}
