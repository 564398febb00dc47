using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Vbe.Interop;
using Newtonsoft.Json.Linq;
using OfficeStandIn;
using soldador;
using soldador.UserConfig;
using Xunit;

// The project watcher on the VBE stand-in: a temporary workspace (host document and export root),
// the real SyncServer with a ClientWebSocket registered (CONNECT) for the project's key, and the
// monitor interval of the settings turned down to 100 ms.
public class WatcherTests : IDisposable
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    private readonly string dir = Path.Combine(Path.GetTempPath(), "watcher-" + Guid.NewGuid().ToString("N"));
    private readonly string root;
    private readonly string host;
    /// <summary>
    /// Kept so Dispose can restore the shared setting.
    /// </summary>
    private readonly int interval = AppSettings.Instance.VbaMonitorIntervalMs;
    private readonly SyncServer server = new SyncServer();
    private readonly ClientWebSocket ws = new ClientWebSocket();
    private readonly BlockingCollection<SyncMessage> received = new BlockingCollection<SyncMessage>();
    private readonly VBE vbe = new VBE();
    private readonly VBProject project;
    private readonly VBComponent module;
    private ProjectWatcher watcher;

    public WatcherTests()
    {
        this.root = Path.Combine(this.dir, "export");
        this.host = Path.Combine(this.dir, "Book1.xlsm");
        Directory.CreateDirectory(this.root);
        File.WriteAllText(this.host, "host");
        // A short interval makes the watcher's passes come quickly.
        AppSettings.Instance.VbaMonitorIntervalMs = 100;
        this.project = this.vbe.VBProjects.Add(new VBProject("VBAProject", this.host));
        this.module = this.project.VBComponents.Add(1);
        this.module.Name = "X";
        this.module.CodeModule.InsertLines(1, "Sub A()\r\nEnd Sub");

        var registered = new ManualResetEventSlim();
        this.server.AddConnectionHandler((id, up) => registered.Set());
        this.server.Start();
        // The watcher identifies the project by the hash of the host path, so the client registers
        // under that key.
        this.ws.ConnectAsync(new Uri($"ws://127.0.0.1:{ConfigLoader.Load().GetSyncPort()}/"), CancellationToken.None).Wait(5000);
        this.Send(SyncMessage.CreateConnect(this.Key, null, null).Serialize());
        // Registration must be done so that the watcher's messages reach this socket instead of
        // the queue.
        Assert.True(registered.Wait(5000), "not registered");
        // Runs for the life of the test and ends when the socket closes.
        Task.Run(this.ReceiveLoop);
    }

    public void Dispose()
    {
        if (this.watcher != null)
        {
            this.watcher.Stop();
            // Gives the watcher's background pass time to end before the server and the workspace
            // go away.
            Thread.Sleep(300);
        }
        this.server.Stop();
        this.ws.Dispose();
        AppSettings.Instance.VbaMonitorIntervalMs = this.interval;
        SessionState.SetProjectId(null);
        SessionState.SetDocumentPath(null);
        try { Directory.Delete(this.dir, true); } catch (Exception) { }
    }

    private string Key => SyncServer.ComputeHash(this.host);

    private string XFile => Path.Combine(this.root, "modules", "X.bas");

    private void Send(string text) =>
        this.ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None).Wait(5000);

    private async Task ReceiveLoop()
    {
        var buffer = new byte[64 * 1024];
        try
        {
            while (this.ws.State == WebSocketState.Open)
            {
                var text = new StringBuilder();
                WebSocketReceiveResult r;
                do
                {
                    r = await this.ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    text.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
                }
                while (!r.EndOfMessage);
                SyncMessage m = SyncMessage.Deserialize(text.ToString());
                // Heartbeats and status updates are left out, so Next sees only what the watcher
                // caused. Messages that fail to parse are dropped.
                if (m != null && m.Type != SyncMessageType.HEARTBEAT && m.Type != SyncMessageType.STATUS_UPDATE) this.received.Add(m);
            }
        }
        catch (Exception)
        {
        }
    }

    private SyncMessage Next()
    {
        Assert.True(this.received.TryTake(out SyncMessage m, 5000), "no message");
        return m;
    }

    /// <summary>SYNC_START, SYNC_REQUEST, SYNC_END in order; the request's changed files.</summary>
    private List<string> NextSync()
    {
        Assert.Equal(SyncMessageType.SYNC_START, this.Next().Type);
        SyncMessage request = this.Next();
        Assert.Equal(SyncMessageType.SYNC_REQUEST, request.Type);
        Assert.Equal(this.Key, request.ProjectId);
        Assert.Equal(SyncMessageType.SYNC_END, this.Next().Type);
        return request.ChangedFiles;
    }

    private static void WaitFor(Func<bool> condition, string what, int ms = 5000)
    {
        var until = DateTime.Now.AddMilliseconds(ms);
        while (!condition())
        {
            Assert.True(DateTime.Now < until, "timed out: " + what);
            Thread.Sleep(20);
        }
    }

    private static string Read(string path) => File.Exists(path) ? File.ReadAllText(path) : null;

    private ProjectWatcher Watch(object hostObject = null, string archives = null)
    {
        this.watcher = new ProjectWatcher(hostObject ?? this.vbe, this.host, this.root, archives, this.server);
        return this.watcher;
    }

    /// <summary>Starts the watcher and waits for its first pass to mirror X.</summary>
    private ProjectWatcher StartWatching(object hostObject = null)
    {
        this.Watch(hostObject).Start();
        WaitFor(() => File.Exists(this.XFile), "X mirrored");
        // The first pass mirrors X and announces it. Taking that here keeps it out of later
        // assertions.
        Assert.Equal(new[] { "modules/X.bas" }, this.NextSync());
        return this.watcher;
    }

    private void Edit(string line) => this.module.CodeModule.InsertLines(2, line);

    private string Code => this.module.CodeModule.Lines[1, this.module.CodeModule.CountOfLines];

    [Fact]
    public void ChangedModuleIsWrittenWithoutBomAndTheEditorIsTold()
    {
        this.StartWatching();

        this.Edit("    Debug.Print 1");

        WaitFor(() => Read(this.XFile) == this.Code, "change mirrored");
        // The file starts with the 'S' of "Sub", so there is no UTF-8 byte order mark in front.
        Assert.Equal((byte)'S', File.ReadAllBytes(this.XFile)[0]);
        Assert.Equal(new[] { "modules/X.bas" }, this.NextSync());
    }

    [Fact]
    public void AddedModuleGetsItsFileAndRemovedModuleLosesFileAndSettingsEntry()
    {
        // The settings file name and its entries key come from RuntimeProbe.zc.
        string settings = Path.Combine(this.root, RuntimeProbe.zc(720585540));
        string entries = RuntimeProbe.zc(720585389);
        File.WriteAllText(settings, new JObject { [entries] = new JObject { ["X"] = new JObject(), ["Y"] = new JObject() } }.ToString());
        this.StartWatching();

        VBComponent added = this.project.VBComponents.Import(this.WriteClass("Y", "Public V As Long"));
        string yFile = Path.Combine(this.root, "classes", "Y.cls");
        WaitFor(() => Read(yFile) == "Public V As Long", "added module mirrored");
        Assert.Equal(new[] { "classes/Y.cls" }, this.NextSync());

        this.project.VBComponents.Remove(added);

        WaitFor(() => !File.Exists(yFile), "removed module's file deleted");
        Assert.Equal(new[] { "classes/Y.cls" }, this.NextSync());
        JObject left = JObject.Parse(File.ReadAllText(settings));
        // The removed module's entry goes from the settings along with its file; X's entry stays.
        Assert.Equal(new[] { "X" }, ((JObject)left[entries]).Properties().Select(p => p.Name));
        Assert.True(File.Exists(this.XFile));
    }

    private string WriteClass(string name, string code)
    {
        string path = Path.Combine(this.dir, name + ".cls");
        File.WriteAllText(path, "VERSION 1.0 CLASS\r\nAttribute VB_Name = \"" + name + "\"\r\n" + code + "\r\n");
        return path;
    }

    [Fact]
    public void ChangeTheProgramQueuedItselfIsNotEchoedOnce()
    {
        this.StartWatching();
        string before = Read(this.XFile);

        // Marks X's next change as one the program made, so the watcher skips mirroring it once.
        this.watcher.QueuePath(this.XFile);
        this.Edit("    Debug.Print 1");
        Thread.Sleep(600);

        Assert.Equal(before, Read(this.XFile));
        // Nothing was sent to the editor either.
        Assert.Equal(0, this.received.Count);

        // The queued path is taken off the queue by the change it stood for.
        this.Edit("    Debug.Print 2");
        WaitFor(() => Read(this.XFile) == this.Code, "next change mirrored");
    }

    [Fact]
    public void QueuedWritesAreDebouncedCheckedAndGated()
    {
        this.Watch();
        bool allowed = true;
        int completed = 0;
        this.watcher.SetCanSyncCheck(() => allowed);
        this.watcher.SetCompletedHandler(() => Interlocked.Increment(ref completed));
        string q = Path.Combine(this.root, "modules", "Q.bas");

        // The write is queued, not done at once.
        this.Store("modules/Q.bas", "A");
        Assert.False(File.Exists(q));
        WaitFor(() => Read(q) == "A", "queued write");
        // No byte order mark: 0xEF would be its first byte.
        Assert.NotEqual(0xEF, File.ReadAllBytes(q)[0]);

        Thread.Sleep(600);
        // The old timestamp shows whether the same content gets written again.
        File.SetLastWriteTime(q, new DateTime(2000, 1, 1));
        this.Store("modules/Q.bas", "A");
        this.Store("../outside.bas", "B");
        Thread.Sleep(1200);
        Assert.Equal(new DateTime(2000, 1, 1), File.GetLastWriteTime(q));
        Assert.False(File.Exists(Path.Combine(this.dir, "outside.bas")));
        // The completion handler has not run for the writes made, or skipped, while the check
        // allows syncing.
        Assert.Equal(0, completed);

        // With the check refusing, the queued write is dropped and the completion handler runs
        // once.
        allowed = false;
        this.Store("modules/R.bas", "C");
        WaitFor(() => completed == 1, "completion handler");
        Assert.False(File.Exists(Path.Combine(this.root, "modules", "R.bas")));
    }

    /// <summary>A queued edit: the item's key and path are the file relative to the root.</summary>
    private void Store(string relativePath, string text)
    {
        OfficeObject item = OfficeObject.Create()
            .With(RuntimeProbe.zc(720587885), relativePath)
            .With(RuntimeProbe.zc(720587800), 1)
            .With("path", relativePath);
        // Store is private. The same text is passed for both of its text arguments.
        typeof(ProjectWatcher).GetMethod("Store", Private).Invoke(this.watcher, new object[] { item, text, text });
    }

    [Fact]
    public void NothingIsMirroredWhilePaused()
    {
        this.StartWatching();
        Action stillOld = () => { Thread.Sleep(600); Assert.NotEqual(this.Code, Read(this.XFile)); };
        Action mirrored = () => WaitFor(() => Read(this.XFile) == this.Code, "mirrored after the pause");

        // Pauses nest: two BeginPause calls need two EndPause calls before mirroring resumes.
        this.watcher.BeginPause();
        this.watcher.BeginPause();
        this.Edit("    Debug.Print 1");
        this.watcher.EndPause();
        stillOld();
        this.watcher.EndPause();
        mirrored();

        // A timed pause ends on its own. The 600 ms check falls inside it.
        this.watcher.PauseFor(1000);
        this.Edit("    Debug.Print 2");
        stillOld();
        mirrored();

        this.watcher.PauseFor(60000);
        this.Edit("    Debug.Print 3");
        stillOld();
        // ResetPause ends a timed pause at once.
        this.watcher.ResetPause();
        mirrored();
    }

    [Fact]
    public void ModuleRemovedWhenAPauseBeginsIsRemovedAfterThePause()
    {
        VBComponent y = this.project.VBComponents.Add(2);
        string yFile = Path.Combine(this.root, "classes", y.Name + ".cls");
        MethodInfo synchronize = typeof(ProjectWatcher).GetMethod("Synchronize", Private);
        // Carries what was exported from one pass to the next.
        var known = new Dictionary<string, string>();
        this.Watch();
        synchronize.Invoke(this.watcher, new object[] { this.project, known });
        Assert.True(File.Exists(yFile));

        this.project.VBComponents.Remove(y);
        // The pause begins once every component has been listed, just when the pass would remove
        // Y. The removal is put off, not lost.
        IEnumerable<object> componentsThenPause()
        {
            foreach (object component in this.project.VBComponents) yield return component;
            this.watcher.BeginPause();
        }
        synchronize.Invoke(this.watcher, new object[] { OfficeObject.Create().With("VBComponents", componentsThenPause()), known });
        Assert.True(File.Exists(yFile));
        this.watcher.EndPause();
        synchronize.Invoke(this.watcher, new object[] { this.project, known });

        Assert.False(File.Exists(yFile));
    }

    [Fact]
    public void BackupArchivesTheRootKeepsTenAndReexports()
    {
        string archives = Path.Combine(this.dir, "archives");
        string zips = Path.Combine(archives, "backups");
        Directory.CreateDirectory(Path.Combine(this.root, "modules"));
        File.WriteAllText(Path.Combine(this.root, "modules", "Old.bas"), "old");
        Directory.CreateDirectory(zips);
        // Eleven old archives, whose names sort by time. After the backup adds one, the two oldest
        // are pruned, so ten remain and the first is ...02.
        for (int i = 0; i < 11; i++)
        {
            using (ZipFile.Open(Path.Combine(zips, $"20000101_0000{i:00}.zip"), ZipArchiveMode.Create)) { }
        }

        Assert.True(this.Watch(null, archives).BackupProject(null));

        string[] kept = Directory.GetFiles(zips, "*.zip").Select(Path.GetFileName).OrderBy(n => n).ToArray();
        Assert.Equal(10, kept.Length);
        Assert.Equal("20000101_000002.zip", kept[0]);
        using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(zips, kept[9])))
        {
            // The newest archive holds what the root had before the backup.
            Assert.Equal(new[] { "modules/Old.bas" }, zip.Entries.Select(e => e.FullName.Replace('\\', '/')));
        }
        // The root is emptied, then exported again with a fresh manifest.
        Assert.False(File.Exists(Path.Combine(this.root, "modules", "Old.bas")));
        Assert.Contains("Sub A()", Read(this.XFile));
        ExportManifest manifest = SyncServer.ReadHostFileInfo(this.root);
        Assert.Equal("modules/X.bas", manifest.Modules["X"].File);
        Assert.False(ProjectWatcher.IsArchiving);
    }

    [Fact]
    public void HostFileWrittenOnDiskRunsTheHandlerOnce()
    {
        this.StartWatching();

        // Moving the host file's write time forward is taken as the document being saved.
        File.SetLastWriteTime(this.host, DateTime.Now.AddMinutes(1));

        // Without an archives path, backups go under the root.
        string zips = Path.Combine(this.root, "backups");
        WaitFor(() => Directory.Exists(zips) && Directory.GetFiles(zips).Length > 0, "backup on host write");
        // The further wait shows the handler ran only once.
        Thread.Sleep(1500);
        Assert.Single(Directory.GetFiles(zips));
        Assert.NotNull(SyncServer.ReadHostFileInfo(this.root));
    }

    [Fact]
    public void HostGoneSendsDisconnectAndStops()
    {
        var projects = new List<object> { this.project };
        this.StartWatching(OfficeObject.Create().With("VBProjects", projects));

        // With the project gone from the host's list, the watcher sends DISCONNECT and stops.
        projects.Clear();

        SyncMessage message = this.Next();
        Assert.Equal(SyncMessageType.DISCONNECT, message.Type);
        Assert.Equal(this.Key, message.ProjectId);
        WaitFor(() => !(bool)typeof(ProjectWatcher).GetField("isRunning", Private).GetValue(this.watcher), "stopped");
    }

    [Fact]
    public void ServiceWatchesTheRegisteredProjectUntilItStops()
    {
        var service = new SyncService(new LauncherOptions(new string[0]));
        // The service's own server is replaced with this one, so its messages reach the registered
        // socket.
        typeof(SyncService).GetField("syncServer", Private).SetValue(service, this.server);
        SessionState.Vbe = this.vbe;
        try
        {
            var register = new JObject { [RuntimeProbe.GetString(720618133)] = this.host, [RuntimeProbe.GetString(720617753)] = this.Key };
            typeof(SyncService).GetMethod("HandleRegister", Private).Invoke(service, new object[] { 1, register });

            // The service exports to the path PathResolver gives for the host, not to this test's
            // root.
            string exported = Path.Combine(PathResolver.GetExportPath(this.host), "modules", "X.bas");
            WaitFor(() => Read(exported) == this.Code, "registered project mirrored");
            // Taken before StopServices so its state can still be checked afterwards.
            var running = (ProjectWatcher)typeof(SyncService).GetField("projectWatcher", Private).GetValue(service);
            Assert.Equal(new[] { "modules/X.bas" }, this.NextSync());

            typeof(SyncService).GetMethod("StopServices", Private).Invoke(service, null);

            Assert.False((bool)typeof(ProjectWatcher).GetField("isRunning", Private).GetValue(running));
        }
        finally
        {
            SessionState.Vbe = null;
            SessionState.ActiveProject = null;
        }
    }

    [Fact]
    public void SelectionInTheEditorIsSentWithItsLine()
    {
        this.module.CodeModule.CodePane.SetSelection(2, 1, 2, 1);
        OfficeObject editor = OfficeObject.Create().With("VBE", OfficeObject.Create().With("SelectedVBComponent", this.module));

        typeof(ProjectWatcher).GetMethod("SendModuleSelection", Private).Invoke(this.Watch(), new object[] { editor });

        SyncMessage select = this.Next();
        Assert.Equal(SyncMessageType.MODULE_SELECT, select.Type);
        Assert.Equal(("X", VbaModuleType.StandardModule, 2), (select.ModuleName, select.ModuleType.Value, select.LineNumber.Value));
    }

    [Theory]
    [InlineData("modules/X.bas", true)]
    [InlineData("../export2/X.bas", false)]
    public void WritesStayUnderTheRoot(string relativePath, bool accepted)
    {
        // "../export2" starts with the root's own folder name, so a plain prefix match would
        // wrongly accept it.
        object under = typeof(ProjectWatcher).GetMethod("IsUnderRoot", Private)
            .Invoke(this.Watch(), new object[] { Path.Combine(this.root, relativePath) });
        Assert.Equal(accepted, under);
    }

    [Fact]
    public void ExportModuleUsesTheExportLayoutAndReplacesOnlyItsOwnFormFiles()
    {
        VBComponent form = this.project.VBComponents.Add(3);
        string forms = Path.Combine(this.root, "forms");
        Directory.CreateDirectory(forms);
        // The form's stale .frx must go. A file belonging to another form stays.
        File.WriteAllText(Path.Combine(forms, "UserForm1.frx"), "stale");
        File.WriteAllText(Path.Combine(forms, "Other.frm"), "other");
        this.Watch();

        Assert.True(this.watcher.ExportModule("X", VbaModuleType.StandardModule));
        Assert.True(this.watcher.ExportModule(form.Name, VbaModuleType.UserForm));
        Assert.False(this.watcher.ExportModule("Missing", VbaModuleType.StandardModule));

        Assert.Equal(this.Code, Read(this.XFile));
        Assert.Equal(new[] { "Other.frm", "UserForm1.frm" }, Directory.GetFiles(forms).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public void TrySyncModulesRewritesOnlyExistingFilesThatDiffer()
    {
        VBComponent other = this.project.VBComponents.Add(2);
        Directory.CreateDirectory(Path.Combine(this.root, "modules"));
        File.WriteAllText(this.XFile, "old");
        this.Watch();

        // The first call rewrites X because it differs. The second finds nothing to change.
        Assert.True(this.watcher.TrySyncModules());
        Assert.False(this.watcher.TrySyncModules());

        Assert.Equal(this.Code, Read(this.XFile));
        // Only files that already exist are rewritten; no file is created for the other module.
        Assert.False(File.Exists(Path.Combine(this.root, "classes", other.Name + ".cls")));
    }

    [Fact]
    public void BackupOfAProjectNotOpenFailsAndLeavesTheRoot()
    {
        File.WriteAllText(Path.Combine(this.root, "keep.txt"), "x");

        // A path that is not the open document's fails and leaves the root as it was.
        Assert.False(this.Watch().BackupProject(Path.Combine(this.dir, "Other.xlsm")));
        Assert.True(File.Exists(Path.Combine(this.root, "keep.txt")));

        // The archive cannot be written where a file stands in place of its folder.
        string archives = Path.Combine(this.dir, "archives");
        Directory.CreateDirectory(archives);
        File.WriteAllText(Path.Combine(archives, "backups"), "not a folder");
        Assert.False(this.Watch(null, archives).BackupProject(null));
        Assert.True(File.Exists(Path.Combine(this.root, "keep.txt")));
        Assert.False(ProjectWatcher.IsArchiving);
    }
}
