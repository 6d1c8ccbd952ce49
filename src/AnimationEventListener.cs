using MelvaRex.Utils;
using UnityEngine;
using UnityEngine.Events;
using MelvaRex;
using MelvaRex.Utils.Debug;

/// <summary>
/// - class is for getting information from animations
/// - EventCollect calls functions, when events on animations are reached on timeline (above frames) 
/// </summary>

public class AnimationEventListener : MonoBehaviour
{
    /// <summary>
    /// These public methods are targets for animation events, which call them by name.
    /// </summary>
    public void PlaySound(SoundType type)
    {
        SoundManager.Instance.PlaySound(type);
    }

    public void PlayRandomSound(string types)
	{
		SoundManager.Instance.PlayRandomSound(types);
	}

    /// <summary>
    /// Only logs the strength.
    /// </summary>
    public void CameraShake(int power)
    {
        Debug.Log("AnimEvent - Shake Camera - Strength: "+power);
    }

    /// <summary>
    /// Manage each event, when the event is reach on timeline
    /// </summary>
    /// <param name="animationEvent"></param>
    public void CollectEvent( AnimationEvent animationEvent )
    {
        string clipName, logPrefix;

        AnimatorClipInfo clipInfo = animationEvent.animatorClipInfo;
        clipName = clipInfo.clip.name;
        logPrefix = "AnimEvent - " + animationEvent.stringParameter + " \"" + clipName + "\" - ";

        switch (animationEvent.stringParameter)
        {
            case "ChangeAttribute":
               
                DebugUtils.Log(logPrefix + "Request for changing attribute collected.");
                break;
            case "End":
               
                DebugUtils.Log(logPrefix + "Request for destroying card collected.");
                break;
            case "CanContinue":
              
                DebugUtils.Log(logPrefix + "Request for another animation can run collected.");
                break;
        }
    }

}
