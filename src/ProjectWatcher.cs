/*
 * Backs up a VBA project from the host application into a backup folder. It finds the project by
 * path, zips the folder's current contents into a timestamped archive, empties the folder, then
 * exports the project's modules into it. The zip step skips "backups" and dot-named folders, and
 * afterwards keeps only the ten newest archives. An archiving flag is raised while this runs and
 * reset in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.IO.Compression;
using soldador;

internal sealed partial class ProjectWatcher
{
    public bool BackupProject(string path)
    {
        // With no backup root set, it returns at once and the archiving flags are never touched.
        if (string.IsNullOrEmpty(backupRoot))
            return false;

        dynamic project = null;

        // Only a null path falls back to projectPath; an empty string is not replaced and ends in
        // false below.
        var actualPath = path ?? projectPath;
        // The earlier state is kept so that a nested call leaves archiveInProgress set for its
        // caller, while IsArchiving is cleared in every case.
        bool wasArchiving = archiveInProgress;
        archiveInProgress = true;
        IsArchiving = true;

        try
        {
            if (!string.IsNullOrEmpty(actualPath))
            {
                project = new VbaModuleManager(hostObject).FindProjectByPath(actualPath);

                if (project == null)
                    return false;
            }
            else
            {
                return false;
            }

            // PathResolver reads only a document's FullName, which a VBProject lacks; the project's
            // document path comes from VbaModuleManager, as ExportProject's check takes it.
            string projectFile = new VbaModuleManager(hostObject).GetProjectFilePath(project);

            // The throw is caught below and becomes a false result, and the flags are still reset.
            if (string.IsNullOrEmpty(projectFile))
                throw new InvalidOperationException("");

            // 确保备份目录存在
            if (Directory.Exists(backupRoot))
            {
                // The folder is archived before it is emptied, so its current contents survive in
                // the zip. A failure inside ZipDirectory ends the backup before the cleanup.
                ZipDirectory(backupRoot, archiveOutputDir);

                // 清理文件夹 (dot folders and "backups", where ZipDirectory archives when no
                // archive folder is given, stay)
                var directories = Directory.GetDirectories(backupRoot);
                // Only the top level is scanned here, because removing a folder also removes
                // everything inside it.
                foreach (string dir in directories)
                {
                    string dirName = Path.GetFileName(dir);
                    if (!dirName.StartsWith(".") &&
                        !dirName.Equals("backups", StringComparison.OrdinalIgnoreCase))
                    {
                        Directory.Delete(dir, true);
                    }
                }

                // 清理文件夹
                var files = Directory.GetFiles(backupRoot);
                foreach (string file in files)
                {
                    File.Delete(file);
                }
            }
            else
            {
                Directory.CreateDirectory(backupRoot);
            }

            // The export's own result becomes the result of the whole backup.
            return new VbaModuleManager(hostObject).ExportChangedModules(project, backupRoot);
        }
        catch (Exception)
        {
            // Any failure in zipping, cleanup or lookup ends here as false. Deletions already made
            // before the failure stay done.
            return false;
        }
        finally
        {
            IsArchiving = false;
            if (!wasArchiving)
                archiveInProgress = false;
        }
    }

    /// <summary>
    /// 将VBA备份文件打包为zip保存到备份目录
    /// </summary>
    private static void ZipDirectory(string sourcePath, string backupRootPath)
    {
        try
        {
            // With backupRootPath "D:\arch", archives go to "D:\arch\backups". With an empty
            // value, they go to "backups" inside the source folder.
            var backupDirectory = !string.IsNullOrEmpty(backupRootPath)
                ? Path.Combine(backupRootPath, "backups")
                : Path.Combine(sourcePath, "backups");

            if (!Directory.Exists(backupDirectory))
            {
                Directory.CreateDirectory(backupDirectory);
            }

            var entries = Directory.GetFileSystemEntries(sourcePath);
            // If the folder holds only "backups" or dot-named entries, no zip is made and old
            // archives are not pruned.
            bool hasContentToBackup = false;

            foreach (string entry in entries)
            {
                string entryName = Path.GetFileName(entry);
                if (!entryName.Equals("backups", StringComparison.OrdinalIgnoreCase) &&
                    !entryName.StartsWith("."))
                {
                    hasContentToBackup = true;
                    break;
                }
            }

            if (!hasContentToBackup)
                return;

            // The name has one-second resolution, so two backups in the same second produce the
            // same file name.
            string dateTimeStr = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string backupFileName = Path.Combine(backupDirectory, $"{dateTimeStr}.zip");

            // Create mode fails if a file with this timestamp name already exists; the catch below
            // passes that on, like any failure to write the archive.
            using (var zip = ZipFile.Open(backupFileName, ZipArchiveMode.Create))
            {
                AddDirectoryToArchive(zip, sourcePath, sourcePath);
            }

            DeleteOldArchives(backupDirectory, 10);
        }
        catch (Exception)
        {
            // A bare throw keeps the original stack trace for BackupProject's catch.
            throw;
        }
    }

    /// <summary>
    /// 递归地将文件夹中的所有内容添加到zip包中
    /// </summary>
    private static void AddDirectoryToArchive(ZipArchive zip, string currentPath, string rootPath)
    {
        foreach (string file in Directory.GetFiles(currentPath))
        {
            // With root "C:\b" and file "C:\b\Mod\A.bas", the entry name is "Mod\A.bas".
            string entryName = file.Substring(rootPath.Length + 1);
            zip.CreateEntryFromFile(file, entryName, CompressionLevel.Fastest);
        }

        // Only folders are filtered; files are added whatever their names, including dot-named
        // files.
        foreach (string directory in Directory.GetDirectories(currentPath))
        {
            string dirName = Path.GetFileName(directory);
            if (!dirName.Equals("backups", StringComparison.OrdinalIgnoreCase) && 
                !dirName.StartsWith("."))
            {
                AddDirectoryToArchive(zip, directory, rootPath);
            }
        }
    }

    /// <summary>
    /// 清理旧的zip备份文件，只保留最新的maxBackups个
    /// </summary>
    private static void DeleteOldArchives(string backupDirectory, int maxBackups)
    {
        try
        {
            string[] zipFiles = Directory.GetFiles(
                backupDirectory, "*.zip");

            // Because the file names are fixed-width timestamps, sorting the text newest-first
            // also sorts them by time. Any other .zip file in the folder is counted too.
            var sortedZipFiles = zipFiles.OrderByDescending(f => f).ToArray();

            // With 13 archives, indexes 10 to 12, the three oldest, are deleted. With ten or
            // fewer, the loop does not run.
            for (int i = maxBackups; i < sortedZipFiles.Length; i++)
            {
                try
                {
                    // A file that cannot be deleted is skipped. Errors during pruning never fail
                    // the backup.
                    File.Delete(sortedZipFiles[i]);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }
}
