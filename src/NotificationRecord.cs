/*
 * Carries a module change notice as a JSON object whose keys are fixed by JsonProperty, so
 * renaming a C# property leaves the JSON format unchanged.
 */
using System;
using Newtonsoft.Json;

/// <summary>
/// 模块变更通知数据包（Newtonsoft.Json 原生兼容）
/// </summary>
internal sealed class NotificationRecord
{
	/// <summary>
	/// Type starts from a fixed non-empty string, so a record sent without setting it still has
	/// one, and JSON with no type key keeps this default when deserialized.
	/// </summary>
	private string _type = "旧版";
	private string _notificationType;
	private string _moduleName;
	private string _code;
	private string _moduleType;
	private string _oldName;
	private string _newName;
	private string _projectId;
	/// <summary>
	/// Left unset, Timestamp is DateTime.MinValue.
	/// </summary>
	private DateTime _timestamp;

	public NotificationRecord() { }

	[JsonProperty("type")]
	public string Type
	{
		get => _type;
		set => _type = value;
	}

	[JsonProperty("notificationType")]
	public string NotificationType
	{
		get => _notificationType;
		set => _notificationType = value;
	}

	[JsonProperty("moduleName")]
	public string ModuleName
	{
		get => _moduleName;
		set => _moduleName = value;
	}

	[JsonProperty("code")]
	public string Code
	{
		get => _code;
		set => _code = value;
	}

	[JsonProperty("moduleType")]
	public string ModuleType
	{
		get => _moduleType;
		set => _moduleType = value;
	}

	[JsonProperty("oldName")]
	public string OldName
	{
		get => _oldName;
		set => _oldName = value;
	}
	[JsonProperty("newName")]
	public string NewName
	{
		get => _newName;
		set => _newName = value;
	}
	[JsonProperty("projectId")]
	public string ProjectId  // 项目ID
	{
		get => _projectId;
		set => _projectId = value;
	}

	[JsonProperty("timestamp")]
	public DateTime Timestamp  // 时间戳
	{
		get => _timestamp;
		set => _timestamp = value;
	}
}
