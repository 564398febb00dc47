/// <summary>
/// Base of FrameState; it declares no members of its own.
/// </summary>
internal abstract class ReadOptions
{
}
