/*
 * Draws each LineRenderer from StartingPoint to EndingPoint as four points, with the inner two set
 * 20% inward from each end, and scrolls each line's texture over time. SetPoints can attach the
 * two anchor transforms to external targets, which are then copied every frame.
 */
using UnityEngine;

public class GuidingLine : MonoBehaviour
{
	[System.Serializable]
	public struct LineDef
	{
		public LineRenderer Line;
		[HideInInspector]
		public float UVshift;
		public float ShiftSpeed;
		public float TextureScale;
	}
	public Transform StartingPoint;
	public Transform EndingPoint;
	public LineDef[] Lines;

	Transform start, end; //references to externl points to follow.

	public void SetPoints(Transform start, Transform end)
	{
		this.start = start;
		this.end = end;
		StartingPoint.position = start.position;
		EndingPoint.position = end.position;
	}

	void UpdatePoints()
	{
		if(start != null && end != null)
		{
			StartingPoint.position = start.position;
			EndingPoint.position = end.position;
		}
	}

	public void DrawLine(int id, Transform start, Transform end)
	{
		// A positive shift is lowered by one and, if that makes it negative, raised again, so 1.2
		// becomes 0.2 while 0.3 stays 0.3; a negative shift such as -0.3 becomes 0.7.
		Lines[id].UVshift += Lines[id].ShiftSpeed * Time.deltaTime;
		if (Lines[id].UVshift > 0)
			Lines[id].UVshift--;
		if (Lines[id].UVshift < 0)
			Lines[id].UVshift++;

		// Update passes StartingPoint and EndingPoint, so dir spans the same segment that is
		// drawn.
		Vector3 dir = end.position - start.position;
		Lines[id].Line.SetPosition(0, StartingPoint.position);
		Lines[id].Line.SetPosition(1, StartingPoint.position + dir * 0.2f);
		Lines[id].Line.SetPosition(2, EndingPoint.position - dir * 0.2f);
		Lines[id].Line.SetPosition(3, EndingPoint.position);
		// The texture repeats along the line's length; a length of 5 with TextureScale 0.5 gives
		// 2.5 repeats.
		Lines[id].Line.material.mainTextureScale = new Vector2(dir.magnitude * Lines[id].TextureScale, 1);
		Lines[id].Line.material.mainTextureOffset = new Vector2(Lines[id].UVshift, 0);
	}

	void Update()
	{
		for(int i = 0; i< Lines.Length; i++)
		{
			DrawLine(i, StartingPoint, EndingPoint);
		}

		// Anchors are synced after drawing, so this frame's line uses the positions copied on the
		// previous frame.
		UpdatePoints();
	}

}
