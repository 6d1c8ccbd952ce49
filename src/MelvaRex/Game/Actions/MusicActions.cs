using MelvaRex.Utils.Actions.Common;
using UnityEngine;

namespace MelvaRex.Game.Actions
{
	/// <summary>
	/// Akce fronty hudby: prelne soucasnou hudbu do nove (zpozdeni a nabehy podle SoundDefinition)
	/// a skonci, az nova hudba nabehne.
	/// </summary>
	public class PlayMusicAction : GameActionBase
	{
		private readonly AudioSource audioSource;

		public PlayMusicAction(AudioSource audioSource) : base("PlayMusic")
		{
			this.audioSource = audioSource;
		}

		protected override void OnPerform()
		{
			SoundManager.Instance.FadeMusic(audioSource, CompleteIfRunning);
		}

		// Vynucene dokonceni ukonci prolinani hned; jeho callback pak uz akci znovu nedokoncuje.
		protected override void OnForceComplete()
		{
			SoundManager.Instance.stopFadeCoroutine = true;
		}

		protected override void OnClear()
		{
			SoundManager.Instance.StopCurrentMusicImmediately();
		}

		private void CompleteIfRunning()
		{
			if (State == GameActionState.PERFORMING) Complete();
		}
	}

	/// <summary>Akce fronty hudby: soucasna hudba dozni a zastavi se.</summary>
	public class StopMusicAction : GameActionBase
	{
		public StopMusicAction() : base("StopMusic")
		{
		}

		protected override void OnPerform()
		{
			SoundManager.Instance.StopCurrentMusic(() =>
			{
				if (State == GameActionState.PERFORMING) Complete();
			});
		}

		protected override void OnForceComplete()
		{
			SoundManager.Instance.StopCurrentMusicImmediately();
		}

		protected override void OnClear()
		{
			SoundManager.Instance.StopCurrentMusicImmediately();
		}
	}
}
