namespace MelvaRex.Controls
{
	using UnityEngine;

	/// <summary>
	/// A struct, so assigning it copies all four fields.
	/// </summary>
	public struct InputGlyph
	{
		public Sprite sprite;   // Optional (keyboard keys often have sprite)
		public string label;    // Optional (abstract immer setzen wenn möglich)
		public Color color; 	// Optional (keyboard keys often need white)
		public bool isPad; 		// Always true for gamepads, used to decide color
	}
}
