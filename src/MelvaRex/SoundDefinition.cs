// SKELETON: to be implemented (settings issue)
using UnityEngine;

namespace MelvaRex
{
	public class SoundDefinition : MonoBehaviour
	{
		public bool countAsMusic;
		public float startDelaySeconds;
		public float musicFadeInDurationSeconds;
		public float musicFadeOutDurationSeconds;
	}
}
