using System.Collections.Generic;

/// <summary>
/// Result of WorkspaceResolver.MigrateWorkspaces: MajorVersion counts moved projects, MinorVersion
/// skipped folders, BuildNumber name clashes (listed in Warnings); Errors lists failed folders.
/// </summary>
internal sealed class BuildReport
{
	public List<string> Errors { get; } = new List<string>();

	public List<string> Warnings { get; } = new List<string>();

	public int MajorVersion { get; set; }

	public int MinorVersion { get; set; }

	public int BuildNumber { get; set; }
}
