/*
 * Component holding one icon reference that HideIcon deactivates; Start and Update are empty.
 */
using UnityEngine;

public class SyncMenuPopup : MonoBehaviour
{
    [SerializeField]
    private GameObject icon;

    private void Start()
    {
    }

    private void Update()
    {
    }
    
    public void HideIcon()
    {
        icon.SetActive(false);
    }
}
