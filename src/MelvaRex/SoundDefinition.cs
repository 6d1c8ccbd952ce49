using UnityEngine;

namespace MelvaRex
{
	/// <summary>
	/// Nastaveni zvuku na jeho prefabu: zda se ridi ztlumenim hudby, zpozdeni startu a delky
	/// nabehu a dozneni hudby (0 = vychozi casy SoundManageru).
	/// </summary>
	public class SoundDefinition : MonoBehaviour
	{
		public bool countAsMusic;
		public float startDelaySeconds;
		public float musicFadeInDurationSeconds;
		public float musicFadeOutDurationSeconds;
	}
}
