using MelvaRex.Screen;
using MelvaRex.Utils;
using UnityEngine;

namespace MelvaRex
{
	/// <summary>
	/// Startovni komponenta sceny: pri startu nacte ulozena data a spusti ScreenManager (splash).
	/// </summary>
	public class Init : MonoBehaviour
	{
		/// <summary>
		/// Nabizene snimkove frekvence. Polozka 0 (bez omezeni) se v nastaveni nenabizi a 60 je na
		/// indexu 4, kam ukazuje i zaloha v OptionsRuntime.
		/// </summary>
		public static readonly int[] targetFPSs = { -1, 24, 30, 50, 60, 75, 120, 144, 240 };

		public static bool IsDemoVersion => BuildVariant.IsDemo;

		public static void SetTargetFrameRate(int index)
		{
			Application.targetFrameRate = targetFPSs[Mathf.Clamp(index, 0, targetFPSs.Length - 1)];
		}

		// Start bezi az po Awake vsech objektu sceny, takze obrazovky uz jsou pripravene.
		private void Start()
		{
			Singleton<PersistenceManager>.Instance.LoadAll();
			Singleton<ScreenManager>.Instance.Init();
		}
	}
}
