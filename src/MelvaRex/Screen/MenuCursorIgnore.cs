using UnityEngine;

namespace MelvaRex.Screen
{
    /// <summary>
    /// Stromecek, v jehoz obrazovce kurzor zadne tlacitko neprebira (scrollovaci okno s tlacitky mapy,
    /// na ktera by se kurzor nemel automaticky skakat).
    /// </summary>
    public class MenuCursorIgnore : MonoBehaviour
    {
    }
}
