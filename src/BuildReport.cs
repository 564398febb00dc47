using System.Collections.Generic;

/// <summary>
/// Result of WorkspaceResolver.MigrateWorkspaces: MovedCount counts moved projects, SkippedCount
/// skipped folders, ClashCount name clashes (listed in Warnings); Errors lists failed folders.
/// </summary>
internal sealed class BuildReport
{
	public List<string> Errors { get; } = new List<string>();

	public List<string> Warnings { get; } = new List<string>();

	public int MovedCount { get; set; }

	public int SkippedCount { get; set; }

	public int ClashCount { get; set; }
}
