/*
 * Each frame, moves this RectTransform to the followed RectTransform's anchored position times
 * ScrollMultiplier. The followed transform is ObjectToFolow or, when FollowParent is set, its
 * parent, chosen once in Start.
 */
using UnityEngine;

public class ParalaxScrollingByParent : MonoBehaviour {

	public RectTransform ObjectToFolow;
    public bool FollowParent;
	private RectTransform TransformToFollow;
	public float ScrollMultiplier;

	RectTransform ThisTransform;

	//Use for Initialization
	void Start () {
		ThisTransform = this.GetComponent<RectTransform> ();

		if (FollowParent) {
            TransformToFollow = ObjectToFolow.parent.GetComponent<RectTransform>();
        }
        else
        {
            TransformToFollow = ObjectToFolow;
        }
       
	}
	
	// Update is called once per frame
	void Update () {
		// A multiplier of 0.5 with the followed object at (0, -200) puts this object at (0, -100).
		ThisTransform.anchoredPosition = TransformToFollow.anchoredPosition * ScrollMultiplier;
	}
}
