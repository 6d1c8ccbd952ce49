// Stand-in for the Unity engine: the Animator and animation types as plain data. An Animator keeps
// the parameters it is given (there is no controller here, so nothing moves). Nothing here is
// Unity's own code.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AnimationClip : Object { }

    public struct AnimatorStateInfo { }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip;
    }

    public sealed class AnimationEvent
    {
        public string stringParameter { get; set; } = "";
        public AnimatorClipInfo animatorClipInfo { get; set; }
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> parameters = new Dictionary<string, object>();

        public void SetTrigger(string name) => parameters[name] = true;
        public void SetInteger(string name, int value) => parameters[name] = value;
        public string GetLayerName(int layerIndex) => layerIndex == 0 ? "Base Layer" : "Layer " + layerIndex;
    }

    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }
}
