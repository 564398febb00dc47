/// <summary>
/// What the workspace config file holds: APP_ID, the update time and the workspace path. The
/// property names are the keys of that file.
/// </summary>
internal sealed class CacheSnapshot<T1, T2, T3>
{
	private readonly T1 appId;
	private readonly T2 updateTime;
	private readonly T3 path;

	public T1 APP_ID => appId;
	public T2 UpdateTime => updateTime;
	public T3 Path => path;

	public CacheSnapshot(T1 APP_ID, T2 UpdateTime, T3 Path)
	{
		appId = APP_ID;
		updateTime = UpdateTime;
		path = Path;
	}
}
