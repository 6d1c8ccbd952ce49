/*
 * Each frame, places the button at InitialCoorY plus the followed RectTransform's anchored y,
 * clamped between MinCoorY and MaxCoorY, with x set to 0.
 */
using UnityEngine;

public class FollowingPositionRestricted : MonoBehaviour
{
	public float InitialCoorY, MinCoorY, MaxCoorY;

	public RectTransform ParentToFollow;

	public RectTransform ButtonRectTransform;

	private void Update()
	{
		Vector3 newPosition = Vector3.zero;
		newPosition.y = InitialCoorY + ParentToFollow.anchoredPosition.y;

		// For example, InitialCoorY 10, parent y 50 and MaxCoorY 40 give y = 40.
		if (newPosition.y > MaxCoorY)
			newPosition.y = MaxCoorY;
		else if (newPosition.y < MinCoorY)
			newPosition.y = MinCoorY;


		ButtonRectTransform.anchoredPosition = newPosition;
	}
}
