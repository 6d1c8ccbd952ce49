using UnityEngine;
using UnityEngine.UI;

namespace MelvaRex.UI
{
    /// <summary>
    /// What a key on the <see cref="OnScreenKeyboard"/> does when it is clicked
    /// </summary>
    [RequireComponent(typeof(Button))]
    public class OnScreenKeyboardKey : MonoBehaviour
    {
        /// <summary>
        /// Only Character uses Value; the other kinds ignore it.
        /// </summary>
        public enum Kind
        {
            Character,
            Shift,
            Space,
            Delete,
            Done,
            CaretLeft,
            CaretRight
        }

        [SerializeField] private Kind action = Kind.Character;
        /// <summary>
        /// Only the first character is tested against the font, and letters follow the Shift
        /// toggle.
        /// </summary>
        [SerializeField] private string value;

        public Kind Action => action;
        public string Value => value;
    }
}
