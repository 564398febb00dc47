using soldador.UserConfig;

/// <summary>
/// Hands the servers their configuration, taken from AppSettings.Instance (the user's
/// config.json); the two loaders are one operation under the names their callers use.
/// </summary>
internal static class ConfigLoader
{
	public static ServerConfig Load()
	{
		return new ServerConfig(AppSettings.Instance);
	}

	public static ServerConfig LoadConfigFromDefaultLocation()
	{
		return Load();
	}
}
