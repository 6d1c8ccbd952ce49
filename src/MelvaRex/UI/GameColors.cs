using UnityEngine;

namespace MelvaRex.UI
{
    // Sada barev hry.
    public static class GameColors
    {
        /// <summary>"#59FF73".</summary>
        public static readonly Color Green = new Color(0.35f, 1f, 0.45f, 1f);

        /// <summary>"#59B2FF".</summary>
        public static readonly Color Blue = new Color(0.35f, 0.7f, 1f, 1f);

        /// <summary>"#FF6B6B".</summary>
        public static readonly Color Red = new Color(1f, 0.42f, 0.42f, 1f);

        /// <summary>"#D98CFF".</summary>
        public static readonly Color Purple = new Color(0.85f, 0.55f, 1f, 1f);

        /// <summary>"#FFD159".</summary>
        public static readonly Color Gold = new Color(1f, 0.82f, 0.35f, 1f);
    }
}
