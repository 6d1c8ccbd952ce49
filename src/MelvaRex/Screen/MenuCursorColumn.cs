/*
 * Component with no fields or methods, so it adds no behaviour of its own.
 */
using UnityEngine;
using MelvaRex.Screen.Screens;
using MelvaRex.Utils;

namespace MelvaRex.Screen
{
    public class MenuCursorColumn : MonoBehaviour {

    }
}
