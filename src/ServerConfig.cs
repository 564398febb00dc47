using soldador.UserConfig;

/// <summary>
/// The servers' view of the user settings. Every value is read from AppSettings when asked, so a
/// port saved in the settings is the port the servers use; nothing is stored here.
/// </summary>
internal sealed class ServerConfig
{
	private readonly AppSettings settings;

	public ServerConfig(AppSettings settings)
	{
		this.settings = settings;
	}

	/// <summary>
	/// 绑定地址。AppSettings 不保存地址，返回 null 时由各服务器使用自己的默认地址。
	/// </summary>
	public string LocalAddress => null;

	/// <summary>
	/// 同步（WebSocket）服务器端口
	/// </summary>
	public int LocalPort => this.settings.SyncServerPort;

	public string GetBindAddress()
	{
		return this.LocalAddress;
	}

	public int GetSyncPort()
	{
		return this.LocalPort;
	}

	/// <summary>
	/// MCP 服务器端口
	/// </summary>
	public int GetMcpPort()
	{
		return this.settings.McpServerPort;
	}

	/// <summary>
	/// VBA 监控间隔（毫秒）
	/// </summary>
	public int GetMonitorIntervalMs()
	{
		return this.settings.VbaMonitorIntervalMs;
	}

	/// <summary>
	/// HTTP 日志端口
	/// </summary>
	public int GetHttpLogPort()
	{
		return this.settings.HttpLogPort;
	}
}
