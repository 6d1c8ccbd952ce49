/*
 * Fires each configured Animator trigger or integer parameter once, when its time is reached, on a
 * clock that starts below zero so that InitialTimeDelay holds back the whole sequence.
 */
using UnityEngine;

public class AnimatedSequencePreview : MonoBehaviour
{
	[System.Serializable]
	public class AnimationInSequence
	{
		public Animator animator;
		public string triggerName;
		public int  triggerInteger;
		public float timeToLaunch;
		[HideInInspector]
		public bool launched;
	}
	
	public float InitialTimeDelay;
	public AnimationInSequence[] Sequence;
	private float ActualTime;


	// Use this for initialization
	void Start () {
		// With InitialTimeDelay 1 and timeToLaunch 0.5, an entry fires once about 1.5 seconds have
		// passed.
		ActualTime = -InitialTimeDelay;
	}
	
	// Update is called once per frame
	void Update () {
		ActualTime += Time.deltaTime;
		for (int index = 0; index < Sequence.Length; index++)
		{
			// Entries without an animator are skipped and not marked, so they can still fire later
			// if one is assigned.
			if (!Sequence[index].launched && Sequence[index].animator != null && ActualTime > Sequence[index].timeToLaunch)
			{
				// A triggerInteger of 0 always takes the trigger path; any other value is written
				// to the integer parameter named triggerName.
				if(Sequence[index].triggerInteger == 0)
                {
					Sequence[index].animator.SetTrigger(Sequence[index].triggerName);
				}
				else              
				{
					Sequence[index].animator.SetInteger(Sequence[index].triggerName, Sequence[index].triggerInteger);
				}					
				Sequence[index].launched = true;
			}
		}
	}
}
