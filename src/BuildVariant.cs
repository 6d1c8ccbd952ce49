using UnityEngine;

/// <summary>
/// Varianta buildu. Demo je zapnute jen v buildu se symbolem DEMO (dotnet build -p:Demo=true);
/// za behu se neprepina.
/// </summary>
public static class BuildVariant
{
#if DEMO
    public const bool IsDemo = true;
#else
    public const bool IsDemo = false;
#endif

    /// <summary>Vyvojovy build (Development Build nebo editor).</summary>
    public static bool IsDevelopment => Debug.isDebugBuild || Application.isEditor;

    /// <summary>Vestavene (interni) levely ukazuje editor levelu jen v Unity editoru.</summary>
    public static bool ShowInternalLevels => Application.isEditor;
}
