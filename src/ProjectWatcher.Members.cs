using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using soldador;

/// <summary>
/// State, construction, start and stop of the watcher, and the small members its parts call.
/// </summary>
internal sealed partial class ProjectWatcher
{
    /// <summary>
    /// Set while a whole-project export runs (here and in VbaModuleManager.ExportProject), so
    /// the watcher does not mirror the export's own changes.
    /// </summary>
    internal static bool IsArchiving;

    private readonly dynamic hostObject;
    private readonly string projectPath;
    private readonly string backupRoot;
    private readonly string archiveOutputDir;
    private readonly SyncServer syncServer;
    private VbaModuleManager moduleManager;

    private readonly object syncLock = new object();
    private readonly object queueLock = new object();
    private readonly object pathLock = new object();
    private readonly object recentLock = new object();
    private readonly object fileLock = new object();

    private readonly Dictionary<string, CacheEntry> cacheEntries = new Dictionary<string, CacheEntry>();
    private readonly Dictionary<string, string> contentCache = new Dictionary<string, string>();
    private readonly Dictionary<string, DateTime> timestamps = new Dictionary<string, DateTime>();
    private HashSet<string> collectedNames = new HashSet<string>();
    private readonly HashSet<string> queuedPaths = new HashSet<string>();
    private readonly Dictionary<string, DateTime> fileTimestamps = new Dictionary<string, DateTime>();

    private string selectedModuleName;
    private DateTime lastChangeTime;
    private DateTime lastSeenAt;
    // Holds the pause deadline (see BeginPause/PauseFor).
    private DateTime pauseUntil;
    private DateTime lastModifiedTime;
    private readonly TimeSpan debounceWindow = TimeSpan.FromMilliseconds(500);

    private bool enabled;
    private bool archiveInProgress;
    // Holds the Ctrl key state of the previous poll (see UpdateKeyAndWindowState).
    private bool ctrlWasDown;
    private volatile bool isRunning;
    private bool syncPending;
    private int pauseCount;
    private int baseDelay;
    private int failureCount;

    private Func<bool> canSyncCheck;
    private Action completedHandler;
    private Action<string, string> fileChangedHandler;
    private Action<string, string> statusChangedHandler;

    private Timer fileCheckTimer;

    /// <param name="hostObject">The VBE the project lives in (what VbaModuleManager is built on).</param>
    /// <param name="projectPath">The host document's path, used to find the project.</param>
    /// <param name="backupRoot">The folder the modules are mirrored into.</param>
    /// <param name="archiveOutputDir">The folder BackupProject writes its zip archives to.</param>
    /// <param name="syncServer">The sync server that tells the editor.</param>
    public ProjectWatcher(object hostObject, string projectPath, string backupRoot, string archiveOutputDir, SyncServer syncServer)
    {
        this.hostObject = hostObject;
        this.projectPath = projectPath;
        this.backupRoot = backupRoot;
        this.archiveOutputDir = archiveOutputDir;
        this.syncServer = syncServer;
    }

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    /// <summary>
    /// Takes the poll interval from the settings, then runs MonitorLoop on a background thread
    /// and checks the host document's write time on a timer at the same interval.
    /// </summary>
    public void Start()
    {
        SetBaseDelay(ConfigLoader.Load());
        lastModifiedTime = File.Exists(projectPath) ? File.GetLastWriteTime(projectPath) : DateTime.MinValue;
        isRunning = true;
        Thread monitorThread = new Thread(MonitorLoop);
        monitorThread.IsBackground = true;
        monitorThread.Start();
        fileCheckTimer = new Timer(CheckProjectFileWrite, null, baseDelay, baseDelay);
    }

    /// <summary>
    /// Ends the monitor loop after its current pass and stops the file check. Also called from
    /// the loop itself, so it does not wait for the thread.
    /// </summary>
    public void Stop()
    {
        isRunning = false;
        fileCheckTimer?.Dispose();
    }

    public Func<bool> GetCanSyncCheck()
    {
        return canSyncCheck;
    }

    public void SetCanSyncCheck(Func<bool> value)
    {
        canSyncCheck = value;
    }

    public Action GetCompletedHandler()
    {
        return completedHandler;
    }

    public void SetCompletedHandler(Action value)
    {
        completedHandler = value;
    }

    private Action<string, string> GetFileChangedHandler()
    {
        return fileChangedHandler;
    }

    private Action<string, string> GetStatusChangedHandler()
    {
        return statusChangedHandler;
    }

    /// <summary>
    /// The id the sync server routes on: the MD5 of the host document's path.
    /// </summary>
    private string ComputeProjectKey()
    {
        if (string.IsNullOrEmpty(projectPath))
        {
            return null;
        }
        return SyncServer.ComputeHash(projectPath);
    }

    private string GetCurrentHash()
    {
        return ComputeProjectKey();
    }

    private dynamic GetActiveComponent(dynamic project)
    {
        return project.VBE.SelectedVBComponent;
    }

    private dynamic GetCodeModule(dynamic component)
    {
        return component.CodeModule;
    }

    /// <summary>
    /// The whole text of a code module; an empty module gives an empty string.
    /// </summary>
    private string ReadModuleCode(dynamic codeModule)
    {
        int count = codeModule.CountOfLines;
        return count > 0 ? (string)codeModule.Lines[1, count] : string.Empty;
    }

    private string GetComponentCode(dynamic component)
    {
        return ReadModuleCode(GetCodeModule(component));
    }

    /// <summary>
    /// Text for comparing module code with file text: one line-break style, no trailing breaks.
    /// </summary>
    private string NormalizeCode(string text)
    {
        if (text == null)
        {
            return string.Empty;
        }
        return text.Replace("\r\n", "\n").TrimEnd('\n');
    }

    /// <summary>
    /// The export file of a code component under backupRoot by its type, in VbaModuleManager's
    /// export layout; null for forms and for types without a folder.
    /// </summary>
    private string GetComponentFilePath(dynamic component)
    {
        string name = component.Name;
        switch ((int)component.Type)
        {
            case 1:
                return Path.Combine(backupRoot, "modules", name + ".bas");
            case 2:
                return Path.Combine(backupRoot, "classes", name + ".cls");
            case 100:
                return Path.Combine(backupRoot, "documents", name + ".cls");
            default:
                return null;
        }
    }

    /// <summary>
    /// The file a component is saved to: forms/Name.frm for a form, the export file for other
    /// components.
    /// </summary>
    private string GetItemPath(dynamic component)
    {
        if ((int)component.Type == 3)
        {
            string name = component.Name;
            return Path.Combine(backupRoot, "forms", name + ".frm");
        }
        return GetComponentFilePath(component);
    }

    /// <summary>
    /// The absolute path of a queued write; data.path is relative to backupRoot.
    /// </summary>
    private string GetFullPath(dynamic data)
    {
        string relativePath = data.path;
        if (string.IsNullOrEmpty(relativePath))
        {
            return null;
        }
        return Path.GetFullPath(Path.Combine(backupRoot ?? string.Empty, relativePath));
    }

    private void ExportFormComponent(dynamic component)
    {
        ExportModule((string)component.Name, VbaModuleType.UserForm);
    }

    private void SaveFormItem(dynamic component, string path)
    {
        UpdateSettingsFile(component, path);
    }

    private void OnComponentAdded(dynamic component)
    {
        SaveItem(component);
    }

    private void OnModuleChanged(dynamic component, dynamic module, dynamic code)
    {
        SaveItem(component);
    }

    private void MarkModified(string name)
    {
        RecordPath(name);
    }

    /// <summary>
    /// The component selected in the editor of the given project, as ModuleName (its name) and
    /// ComponentType (its kind); null when none is selected.
    /// </summary>
    private dynamic ReadSelection(dynamic project)
    {
        dynamic component = GetActiveComponent(project);
        if (component == null)
        {
            return null;
        }
        return new { ModuleName = (string)component.Name, ComponentType = (int)component.Type, Component = component };
    }

    /// <summary>
    /// The line the cursor is on in the selected component's code pane.
    /// </summary>
    private dynamic ReadCursorLine(dynamic change)
    {
        int startLine, startColumn, endLine, endColumn;
        change.Component.CodeModule.CodePane.GetSelection(out startLine, out startColumn, out endLine, out endColumn);
        return startLine;
    }
}
