using UnityEngine;

namespace MelvaRex.UI
{
    /// <summary>
    /// Komponenta na sdilene bublině, na ktere bezi coroutine animace zobrazeni tooltipu.
    /// </summary>
    public class TooltipAnimationHost : MonoBehaviour
    {
    }
}
