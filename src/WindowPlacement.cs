/*
 * Stores a window's edges, show command and topmost flag for JSON persistence.
 */
using Newtonsoft.Json;

/// <summary>
/// OptIn writes only members marked JsonProperty, so the private fields stay out and each
/// property's own name is its key.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public sealed class WindowPlacement
{
	private int _left;
	private int _top;
	private int _right;
	private int _bottom;
	private int _showCmd;
	private bool _topMost;

	public WindowPlacement() { }

	[JsonProperty]
	public int Left { get => _left; set => _left = value; }

	[JsonProperty]
	public int Top { get => _top; set => _top = value; }

	[JsonProperty]
	public int Right { get => _right; set => _right = value; }

	[JsonProperty]
	public int Bottom { get => _bottom; set => _bottom = value; }

	[JsonProperty]
	public int ShowCmd { get => _showCmd; set => _showCmd = value; }

	[JsonProperty]
	public bool TopMost { get => _topMost; set => _topMost = value; }
}
