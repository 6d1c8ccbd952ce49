/*
 * Shows RectTransform offsets, edges and anchored position, and Transform positions, as inspector
 * fields, and caches the RectTransform at Start before calling UpdateValues.
 */
using UnityEngine;

[RequireComponent(typeof(Transform))]
public class DebugTransformations : MonoBehaviour
{
	/// <summary>
	/// The Header attributes split the serialized fields into a RectTransform group and a Transform
	/// group in the inspector.
	/// </summary>
	[Header("RectTransform")]
	[SerializeField]
	private float offsetMinX;
	[SerializeField]
	private float offsetMinY;
	[SerializeField]
	private float offsetMaxX;
	[SerializeField]
	private float offsetMaxY;
	[SerializeField]
	private float left;
	[SerializeField]
	private float top;
	[SerializeField]
	private float right;
	[SerializeField]
	private float bottom;
	[SerializeField]
	private float anchoredPositionX;
	[SerializeField]
	private float anchoredPositionY;
	[Header("Transform")]
	[SerializeField]
	private float posX;
	[SerializeField]
	private float posY;
	[SerializeField]
	private float localPosX;
	[SerializeField]
	private float localPosY;
	[SerializeField]
	private float worldPosX;
	[SerializeField]
	private float worldPosY;
	private RectTransform rt;

	private void Start()
	{
		// RequireComponent only guarantees a Transform, so rt is null on objects without a
		// RectTransform.
		rt = GetComponent<RectTransform>();
		UpdateValues();
	}

	private void Update()
	{

	}

	private void UpdateValues()
	{
		

		
	}
	
	
}
