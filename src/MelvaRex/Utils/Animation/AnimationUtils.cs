using UnityEngine;

namespace MelvaRex.Utils.Animation {
	public static class AnimationUtils {
		/// <summary>
		///     GetStateName. combines animation name and layer name into unity friendly format
		/// </summary>
		/// <param name="animationName">
		///     animation name, should be without layer name, since we using its to get clip
		///     length
		/// </param>
		/// <param name="animator">animator</param>
		/// <param name="layerIndex">target layer index</param>
		public static string GetStateName(string animationName, Animator animator, int layerIndex) {
			// Gives "LayerName.animationName", the full-path form Animator state lookups expect.
			return animator.GetLayerName(layerIndex) + "." + animationName;
		}
	}
}
