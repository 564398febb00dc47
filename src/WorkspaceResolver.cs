/*
 * Finds and keeps the root folder under which projects are stored, and names, checks and moves the
 * per-project folders beneath it. ResolveWorkspaceRoot prefers the path saved in AppSettings,
 * otherwise calls FindWorkspaceFolder, which creates the folder with a config file, and saves the
 * result. A project folder's name comes from the host file's name, extension and a hash of its
 * normalized path, and a META file inside records the host path that IsMatchingMarker compares.
 * MigrateWorkspaces reads that META path to rebuild each folder's name under a new root and copies
 * the folder there.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using soldador.UserConfig;
using Newtonsoft.Json;
using soldador.src.Utils;

internal static class WorkspaceResolver
{
	/// <summary>
	/// 获取工作区根目录（优先读取配置，无效则自动探测）
	/// </summary>
	public static string ResolveWorkspaceRoot()
	{
		var appSettings = AppSettings.Instance;
		// The saved path is used only while it is non-empty and still exists; otherwise the
		// detected path is saved so later calls return it directly.
		if (!String.IsNullOrEmpty(appSettings.WorkspaceRootPath) && Directory.Exists(appSettings.WorkspaceRootPath))
		{
			return appSettings.WorkspaceRootPath;
		}
		// 配置无效 → 自动探测并保存，保证路径唯一固定
		var detectedPath = FindWorkspaceFolder();
		appSettings.WorkspaceRootPath = detectedPath;
		appSettings.Save();
		return detectedPath;
	}

	/// <summary>
	/// 探测项目存放根目录（优先容量最大的非系统固定盘，否则用用户文档目录）
	/// </summary>
	public static string FindWorkspaceFolder()
	{
		// The system drive is excluded by comparing roots with the trailing backslash trimmed,
		// "C:\" becoming "C:"; IsReady is tested before TotalSize, which throws on a drive that
		// isn't ready, and with D: at 500 GB and E: at 2 TB, E: is picked.
		try
		{
			// 系统盘根目录，用于排除系统盘
			string systemRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows))?.TrimEnd('\\');

			// 在非系统盘的固定磁盘中选择容量最大的一个
			var detectedDrive = DriveInfo.GetDrives()
				.Where(d => d.IsReady
					&& d.DriveType == DriveType.Fixed
					&& d.RootDirectory.FullName.TrimEnd('\\') != systemRoot)
				.OrderByDescending(d => d.TotalSize)
				.FirstOrDefault();

			string folderPath;
			if (detectedDrive != null)
			{
				folderPath = Path.Combine(detectedDrive.RootDirectory.FullName, WorkspaceNames.RootFolderName());
			}
			else
			{
				// 没有可用的非系统固定盘 → 回退用户文档目录
				folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), WorkspaceNames.RootFolderName());
			}

			// 确保存储文件夹存在
			if (!Directory.Exists(folderPath))
			{
				Directory.CreateDirectory(folderPath);
			}

			// 确保初始化工作区配置文件
			EnsureConfigFile(folderPath);

			return folderPath;
		}
		catch (Exception)
		{
			// 异常兜底 → 用户文档目录
			string fallbackPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), WorkspaceNames.RootFolderName());
			// Any failure in the try, including the config write, lands here; this fallback
			// creates only the folder, with no config file, and an error while creating it
			// propagates.
			if (!Directory.Exists(fallbackPath)) Directory.CreateDirectory(fallbackPath);
			return fallbackPath;
		}
	}

	/// <summary>
	/// 初始化工作区配置文件（写入 APP_ID、更新时间和工作区路径）
	/// </summary>
	private static void EnsureConfigFile(string workspacePath)
	{
		string configFilePath = Path.Combine(workspacePath, WorkspaceNames.ConfigFileName());
		// An existing config file is never overwritten.
		if (File.Exists(configFilePath)) return;

		CacheSnapshot<int, DateTime, string> configData = new CacheSnapshot<int, DateTime, string>(2, DateTime.UtcNow, workspacePath);
		File.WriteAllText(configFilePath, JsonConvert.SerializeObject(configData, Formatting.Indented), Encoding.UTF8);
	}

	/// <summary>
	/// 计算规范化路径 SHA256 的十六进制前缀
	/// </summary>
	public static string ComputeShortHash(string path, int length)
	{
		string normalizedPath = PathResolver.NormalizePath(path);
		using (SHA256 sha256 = SHA256.Create())
		{
			// BitConverter.ToString gives uppercase two-digit hex groups joined by hyphens; the
			// Replace removes the string RuntimeProbe.zc returns, and Math.Min makes a length
			// beyond the hash return it whole.
			string hash = BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(normalizedPath))).Replace(RuntimeProbe.zc(720574374), string.Empty);
			return hash.Substring(0, Math.Min(length, hash.Length));
		}
	}

	/// <summary>
	/// 生成项目在磁盘上的存储文件夹名称
	/// </summary>
	public static string BuildFolderName(string hostFilePath)
	{
		string originalFileName = Path.GetFileNameWithoutExtension(hostFilePath);
		// For "D:\Work\Plan.dwg" the name is "Plan_dwg_" plus eight hex digits; a file with no
		// extension gets a double underscore, as in "Plan__".
		string fileType = Path.GetExtension(hostFilePath)?.TrimStart('.').Replace('.', '_') ?? string.Empty;
		// 截取路径 SHA256 的前8位哈希作为唯一后缀
		string uniqueHash = ComputeShortHash(hostFilePath, 8);
		return $"{originalFileName}_{fileType}_{uniqueHash}";
	}

	/// <summary>
	/// 校验存储文件夹中的 META.json 是否与目标文件路径匹配
	/// </summary>
	public static bool IsMatchingMarker(string storeFolderPath, string hostFilePath)
	{
		if (!Directory.Exists(storeFolderPath)) return false;
		string metaFilePath = Path.Combine(storeFolderPath, WorkspaceNames.MetaFileName());
		if (!File.Exists(metaFilePath)) return false;

		try
		{
			dynamic metaObj = JsonConvert.DeserializeObject(File.ReadAllText(metaFilePath, Encoding.UTF8));
			// Any read, parse or member-access error ends in false through the catch below.
			string storedFilePath = metaObj == null ? null : (string)metaObj.Path;
			if (string.IsNullOrEmpty(storedFilePath)) return false;

			// Both paths are trimmed to a known extension and normalized, then compared ignoring
			// case, so paths that differ only in letter case match.
			string normalizedStored = PathResolver.NormalizePath(PathResolver.TrimToKnownExtension(storedFilePath));
			string normalizedTarget = PathResolver.NormalizePath(PathResolver.TrimToKnownExtension(hostFilePath));
			return string.Equals(normalizedStored, normalizedTarget, StringComparison.OrdinalIgnoreCase);
		}
		catch { return false; }
	}

	/// <summary>
	/// 工作区项目存储迁移方法
	/// </summary>
	public static BuildReport MigrateWorkspaces(string oldStoragePath, string newStoragePath)
	{
		// MovedCount counts moved projects, SkippedCount skipped folders without usable
		// metadata, ClashCount name clashes.
		var migrationResult = new BuildReport();
		if (!Directory.Exists(oldStoragePath))
		{
			migrationResult.Errors.Add($"原存储根目录不存在：{oldStoragePath}");
			return migrationResult;
		}
		if (!Directory.Exists(newStoragePath)) Directory.CreateDirectory(newStoragePath);
		EnsureConfigFile(newStoragePath);

		// Only immediate subfolders of the old root are visited; files lying at that level stay
		// where they are.
		string[] oldProjectDirectories = Directory.GetDirectories(oldStoragePath);
		foreach (var oldProjectPath in oldProjectDirectories)
		{
			string metaFile = Path.Combine(oldProjectPath, WorkspaceNames.MetaFileName());
			if (!File.Exists(metaFile))
			{
				migrationResult.SkippedCount++;
				continue;
			}

			try
			{
				dynamic metaObj = JsonConvert.DeserializeObject(File.ReadAllText(metaFile, Encoding.UTF8));
				string storedHostPath = metaObj == null ? null : (string)metaObj.Path;
				if (string.IsNullOrEmpty(storedHostPath))
				{
					migrationResult.SkippedCount++;
					continue;
				}

				string newStoreFolderName = BuildFolderName(storedHostPath);
				string newProjectPath = Path.Combine(newStoragePath, newStoreFolderName);

				// On a clash the source isn't copied; it is renamed inside the old root with
				// today's local date and an A suffix, so a later run visits it again under that
				// name.
				if (Directory.Exists(newProjectPath))
				{
					migrationResult.ClashCount++;
					migrationResult.Warnings.Add(newProjectPath);
					string backupFolderName = Path.GetFileName(oldProjectPath) + $"_旧版_{DateTime.Now:yyyyMMdd}A";
					string backupPath = Path.Combine(oldStoragePath, backupFolderName);
					Directory.Move(oldProjectPath, backupPath);
					continue;
				}

				// The source is deleted only after the copied META file is found; if copying
				// throws partway, the catch records it and the source stays.
				CopyDirectory(oldProjectPath, newProjectPath);
				if (File.Exists(Path.Combine(newProjectPath, WorkspaceNames.MetaFileName())))
				{
					Directory.Delete(oldProjectPath, true);
					migrationResult.MovedCount++;
				}
				else
				{
					migrationResult.Errors.Add($"拷贝失败，新路径META丢失：{newProjectPath}");
				}
			}
			catch (Exception ex)
			{
				migrationResult.Errors.Add($"{oldProjectPath} | 失败原因：{ex.Message}");
			}
		}
		return migrationResult;
	}

	/// <summary>
	/// 递归目录拷贝
	/// </summary>
	private static void CopyDirectory(string sourceDir, string destDir)
	{
		Directory.CreateDirectory(destDir);
		// File.Copy without overwrite throws if a file of that name already exists in the
		// destination.
		foreach (var file in Directory.GetFiles(sourceDir))
			File.Copy(file, Path.Combine(destDir, Path.GetFileName(file)));
		foreach (var folder in Directory.GetDirectories(sourceDir))
			CopyDirectory(folder, Path.Combine(destDir, Path.GetFileName(folder)));
	}
}
