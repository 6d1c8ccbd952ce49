using UnityEngine;

/// <summary>
/// Popisek buildu pro vyvojove buildy (pod cislem verze v hlavnim menu).
/// </summary>
public static class BuildInformation
{
    public static string Label => Application.productName + " " + Application.version + " / Unity " + Application.unityVersion;
}
