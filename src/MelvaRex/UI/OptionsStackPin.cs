using UnityEngine;

namespace MelvaRex.UI
{
    /// <summary>
    /// Potomek stacku, který si drží vlastní pozici.
    ///
    /// <see cref="OptionsStack"/> ho při skládání položek přeskočí.
    /// </summary>
    public class OptionsStackPin : MonoBehaviour
    {
    }
}
