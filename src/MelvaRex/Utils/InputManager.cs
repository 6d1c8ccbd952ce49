/*
 * Static wrappers over Unity's Input for the first touch only: its start, end or cancel, its
 * position, whether any touch is active, plus a copy of all touches.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MelvaRex.Utils
{
    public class InputManager
    {
        public static Vector3 GetTapPoint()
        {
            // Reads touch 0 without checking touchCount, so it needs at least one active touch;
            // the Vector2 position is returned with z = 0.
            return Input.GetTouch(0).position;
        }

        public static bool GetTouchStarted()
        {
            if (Input.touchCount > 0)
            {
                return (Input.GetTouch(0).phase == TouchPhase.Began);
            }

            return false;
        }

        public static bool GetTouch()
        {
            return Input.touchCount > 0;
        }

        public static bool GetTouchEnded()
        {
            if (Input.touchCount > 0)
            {
                return (Input.GetTouch(0).phase == TouchPhase.Ended) || (Input.GetTouch(0).phase == TouchPhase.Canceled);
            }

            return false;
        }

        public static void ResetInputAxes()
        {
            Input.ResetInputAxes();
        }

        public static List<Touch> GetTouches()
        {
            var touches = new List<Touch>();
            touches.AddRange(Input.touches);
            return touches;
        }
    }
}
