/// <summary>
/// What the workspace config file holds: APP_ID, the update time and the workspace path. The
/// property names are the keys of that file.
/// </summary>
internal sealed class CacheSnapshot<T1, T2, T3>
{
	public T1 APP_ID { get; }
	public T2 UpdateTime { get; }
	public T3 Path { get; }

	public CacheSnapshot(T1 appId, T2 updateTime, T3 path)
	{
		APP_ID = appId;
		UpdateTime = updateTime;
		Path = path;
	}
}
