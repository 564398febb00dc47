using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using soldador;

/// <summary>
/// The backup tools of the MCP server, on the projects of the VBE. A backup is what
/// ProjectWatcher.BackupProject makes: the project's export folder (VbaModuleManager's layout
/// and export_list.json) is zipped into its archive folder and the project is exported anew. A
/// restore imports an archive's export folder into its project (VbaModuleManager.ImportProject).
/// </summary>
internal sealed partial class BackupRunner
{
    private readonly dynamic vbe;
    // Read by FindMatchingPort; nothing assigns it.
    private dynamic portRegistry;

    public BackupRunner(object vbe)
    {
        this.vbe = vbe;
    }

    /// <summary>
    /// Backs up every project of the VBE that has a document.
    /// </summary>
    public object BackupAll()
    {
        return ProjectFiles().Select(file => Backup(file)).ToList();
    }

    /// <summary>
    /// The archives of every project of the VBE, newest first, by document path.
    /// </summary>
    public object ListAllArchives()
    {
        return ProjectFiles().ToDictionary(file => file, file => (object)ListArchives(file));
    }

    /// <summary>
    /// Backs up the project of the given document.
    /// </summary>
    public object Backup(string file)
    {
        string exportPath = PathResolver.GetExportPath(file);
        bool ok = !string.IsNullOrEmpty(exportPath) && new ProjectWatcher(vbe, file, exportPath, null, null).BackupProject(file);
        return new Dictionary<string, object>
        {
            [StringDecoder.zc(720600887)] = ok,
            [StringDecoder.zc(720598969)] = file,
            ["archives"] = ListArchives(file)
        };
    }

    /// <summary>
    /// Restores the project whose archive folder holds the given archive: the archive is
    /// extracted to a temporary folder and imported into the project.
    /// </summary>
    public object Restore(string archivePath)
    {
        string archive = string.IsNullOrEmpty(archivePath) ? null : Path.GetFullPath(archivePath);
        string file = ProjectFiles().FirstOrDefault(f => ListArchives(f).Contains(archive, StringComparer.OrdinalIgnoreCase));
        if (file == null)
        {
            return new Dictionary<string, object>
            {
                [StringDecoder.zc(720600887)] = false,
                ["message"] = "No project of the VBE has this archive: " + archivePath
            };
        }
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        try
        {
            ZipFile.ExtractToDirectory(archive, folder);
            VbaModuleManager manager = new VbaModuleManager(vbe);
            return new Dictionary<string, object>
            {
                [StringDecoder.zc(720600887)] = manager.ImportProject(manager.FindProjectByPath(file), folder),
                [StringDecoder.zc(720598969)] = file,
                ["archive"] = archive
            };
        }
        finally
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }
    }

    /// <summary>
    /// The document paths of the VBE's projects; projects never saved have none.
    /// </summary>
    private List<string> ProjectFiles()
    {
        VbaModuleManager manager = new VbaModuleManager(vbe);
        List<string> files = new List<string>();
        foreach (dynamic project in vbe.VBProjects)
        {
            string file = manager.GetProjectFilePath(project);
            if (!string.IsNullOrEmpty(file))
            {
                files.Add(file);
            }
        }
        return files;
    }

    /// <summary>
    /// The archives BackupProject wrote for a document: with no archive folder given (as the
    /// service's watcher has none), they are in the export folder's "backups".
    /// </summary>
    private static List<string> ListArchives(string file)
    {
        string folder = Path.Combine(PathResolver.GetExportPath(file), "backups");
        if (!Directory.Exists(folder))
        {
            return new List<string>();
        }
        return Directory.GetFiles(folder, "*.zip", SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).ToList();
    }
}
