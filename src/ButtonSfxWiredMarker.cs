using UnityEngine;

/// <summary>
/// Znacka na tlacitku, ktere uz ma navazany zvuk kliknuti, aby se nepridal podruhe.
/// </summary>
public class ButtonSfxWiredMarker : MonoBehaviour
{
}
