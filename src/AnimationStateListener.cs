using MelvaRex.Utils;
using MelvaRex.Utils.Debug;
using UnityEngine;

/// <summary>
/// - class calls public defined code, when new state of animator is reached
///     - OnAnmStateEnter is called when state is entered
///     - OnAnmStateUpdate is called on each state update
///     - OnAnmStateExit is called, when new state replaces the state
/// </summary>
public class AnimationStateListener : StateMachineBehaviour
{
    /// <summary>
    /// Callers assign these delegates on the behaviour instance of an Animator; plain assignment
    /// replaces a handler and += adds another.
    /// </summary>
    public delegate void OnAnmStateEnterDelegate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex);
    public delegate void OnAnmStateExitDelegate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex);
    public delegate void OnAnmStateUpdateDelegate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex);

    public OnAnmStateEnterDelegate OnAnmStateEnter;
    public OnAnmStateUpdateDelegate OnAnmStateUpdate;
    public OnAnmStateExitDelegate OnAnmStateExit;

    /// <summary>
    /// Enter and update without a handler are silently skipped.
    /// </summary>
    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        if (OnAnmStateEnter != null)
            OnAnmStateEnter(animator, stateInfo, layerIndex);
    }

    public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        if (OnAnmStateUpdate != null)
            OnAnmStateUpdate(animator, stateInfo, layerIndex);
    }

    /// <summary>
    /// Exit without a handler logs a warning on every state exit.
    /// </summary>
    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        if (OnAnmStateExit != null)
            OnAnmStateExit(animator, stateInfo, layerIndex);
        else
            DebugUtils.LogWarning("AnimationStateListener: animator " + animator.gameObject.name + " does not handle OnStateExit!");
    }
}
