using System.Collections.Generic;
using UnityEngine;

namespace MelvaRex.UI
{
    /// <summary>
    /// Skládá položky skupiny pod sebe.
    ///
    /// Položky se vezmou podle pořadí v hierarchii. První začíná `topPadding` pod horním okrajem
    /// skupiny, mezi dvěma sousedními zůstane `spacing`. Velikost položky se měří ze všech jejích
    /// aktivních rectů.
    ///
    /// Neaktivní potomci a potomci s <see cref="OptionsStackPin"/> se nechají být.
    /// </summary>
    public class OptionsStack : MonoBehaviour
    {
        [Tooltip("Mezera od horniho okraje skupiny k prvni polozce (px).")]
        public float topPadding = 30f;

        [Tooltip("Mezera mezi dvema polozkami (px).")]
        public float spacing = 16f;

        private void OnEnable()
        {
            // Runs only in play mode, so edit mode never moves the items.
            if (Application.isPlaying)
                Arrange();
        }

        /// <summary>
        /// Uspořádat položky.
        /// Po přidání/odebrání položky za běhu je nutné volat ručně.
        /// </summary>
        public void Arrange()
        {
            var group = (RectTransform)transform;
            // cursor is the y of the next free row in the group's local space; it moves down as
            // items are placed.
            float cursor = group.rect.yMax - topPadding;
            bool first = true;

            foreach (RectTransform item in Items())
            {
                Extent(group, item, out float pivotY, out float top, out float bottom);
                if (!first)
                    cursor -= spacing;
                first = false;

                // Places the item so its highest point sits on cursor, e.g. cursor 200 and top 20
                // put the pivot at 180.
                float wantedPivotY = cursor - top;
                float offset = wantedPivotY - pivotY;
                // Skips tiny offsets to avoid float drift and needless layout dirtying.
                if (Mathf.Abs(offset) > 0.001f)
                    item.anchoredPosition += new Vector2(0f, offset);

                // The next item starts below this one's lowest point, e.g. pivot 180 and bottom 30
                // give 150.
                cursor = wantedPivotY - bottom;
            }
        }

        /// <summary>
        /// Položky = aktivní přímí potomci typu RectTransform bez komponenty OptionsStackPin.
        /// </summary>
        public List<RectTransform> Items()
        {
            var result = new List<RectTransform>();
            foreach (Transform child in transform)
            {
                // activeSelf rather than activeInHierarchy, so arranging a hidden group still
                // finds its items.
                if (!child.gameObject.activeSelf || child.GetComponent<OptionsStackPin>() != null)
                    continue;

                if (child is RectTransform rect)
                    result.Add(rect);
            }
            return result;
        }

        /// <summary>
        /// Pozice pivota položky a vzdálenost jejího nejvyššího a nejnižšího bodu od něj,
        /// v souřadnicích skupiny.
        /// </summary>
        private static void Extent(RectTransform group, RectTransform item, out float pivotY, out float top, out float bottom)
        {
            // World position turned into group space, so scale and rotation of parents between
            // them are taken into account.
            pivotY = group.InverseTransformPoint(item.position).y;

            float highest = float.MinValue;
            float lowest = float.MaxValue;
            // Includes inactive children, which ActiveUpTo then filters, so sub-parts deactivated
            // under the item are skipped.
            foreach (RectTransform rect in item.GetComponentsInChildren<RectTransform>(true))
            {
                // Neaktivní části položky se do rozměru nepočítají
                if (!ActiveUpTo(rect.transform, item))
                    continue;

                rect.GetWorldCorners(Corners);
                for (int i = 0; i < 4; i++)
                {
                    float y = group.InverseTransformPoint(Corners[i]).y;
                    if (y > highest) highest = y;
                    if (y < lowest) lowest = y;
                }
            }

            // Položka bez aktivních rectů nemá rozměr
            if (highest < lowest)
            {
                top = bottom = 0f;
                return;
            }
            top = highest - pivotY;
            bottom = pivotY - lowest;
        }

        private static bool ActiveUpTo(Transform t, Transform root)
        {
            for (Transform current = t; current != null; current = current.parent)
            {
                if (!current.gameObject.activeSelf)
                    return false;
                if (current == root)
                    return true;
            }
            // Reached only if root is not an ancestor of t.
            return true;
        }

        /// <summary>
        /// Sdílený buffer pro GetWorldCorners.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
    }
}
