// SKELETON: to be implemented (settings issue)
using System;
using MelvaRex.Utils.Actions.Common;
using UnityEngine;

namespace MelvaRex.Game.Actions
{
	public class PlayMusicAction : GameActionBase
	{
		public PlayMusicAction(AudioSource audioSource) => throw new NotImplementedException();
		protected override void OnPerform() => throw new NotImplementedException();
		protected override void OnForceComplete() => throw new NotImplementedException();
		protected override void OnClear() => throw new NotImplementedException();
	}

	public class StopMusicAction : GameActionBase
	{
		protected override void OnPerform() => throw new NotImplementedException();
		protected override void OnForceComplete() => throw new NotImplementedException();
		protected override void OnClear() => throw new NotImplementedException();
	}
}
