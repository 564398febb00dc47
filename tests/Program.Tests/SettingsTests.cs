using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using soldador.UserConfig;
using Xunit;

/// <summary>
/// Settings and workspace: AppSettings (under the temporary HOME that tests/run-tests.sh sets),
/// the settings dialog and the `settings` verb, WorkspaceResolver, export paths, ServerConfig.
/// AppSettings.Instance is created once per process, so each test drops it and the config file
/// and the next Instance loads afresh.
/// </summary>
public class SettingsTests : IDisposable
{
    private readonly List<string> temps = new List<string>();

    public SettingsTests()
    {
        // Never the real config: run-tests.sh sets HOME to a temporary folder.
        Assert.StartsWith(Path.GetTempPath(), Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        // Each test starts with no shared instance and no config file, which
        // FirstUseWritesDefaultsAndSaveIsLoadedBack relies on.
        Fresh(null);
    }

    public void Dispose()
    {
        Fresh(null);
        // Temp(false) folders may never be created, and migration can move them away, so only
        // folders that still exist are deleted.
        foreach (var dir in temps.Where(Directory.Exists))
        {
            Directory.Delete(dir, true);
        }
    }

    /// <summary>Drops the shared instance; writes the config file (or deletes it when json is null).</summary>
    private static AppSettings Fresh(string json)
    {
        string file = AppSettings.Instance.ConfigFilePath;
        // Clears the private static singleton so the next Instance read builds a new object and
        // loads whatever file is then on disk. The path is read first because reading it needs an
        // instance.
        typeof(AppSettings).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        // The file is written only after the instance is dropped, so the old object cannot save
        // over it. With null, no new instance is made here, so the next test's first Instance read
        // finds no file and writes the defaults.
        if (json == null) File.Delete(file); else File.WriteAllText(file, json);
        return json == null ? null : AppSettings.Instance;
    }

    private static JObject SavedFile() => JObject.Parse(File.ReadAllText(AppSettings.Instance.ConfigFilePath));

    private string Temp(bool create = true)
    {
        string dir = Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString("N"));
        if (create) Directory.CreateDirectory(dir);
        // Recorded even when not created, so a folder the code under test creates later is still
        // cleaned up.
        temps.Add(dir);
        return dir;
    }

    private static void Meta(string folder, string content)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, soldador.src.Utils.WorkspaceNames.MetaFileName()), content);
    }

    private static string MetaFor(string hostPath) => JsonConvert.SerializeObject(new { Path = hostPath });

    // ---- 1. load, save, legacy key, reset, validate ----

    [Fact]
    public void FirstUseWritesDefaultsAndSaveIsLoadedBack()
    {
        var settings = AppSettings.Instance;
        var file = SavedFile();
        Assert.Equal(18765, (int)file["SyncServerPort"]);
        Assert.Equal(8766, (int)file["McpServerPort"]);
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "selrizo"), (string)file["WorkspaceRootPath"]);

        settings.SyncServerPort = 20001;
        settings.VbaMonitorIntervalMs = 750;
        settings.LineNumberSyncEnabled = true;
        settings.ExportModeSetting = ExportMode.LocalDirectory;
        settings.SetWindowState("p1", new WindowPlacement { Left = 5, ShowCmd = 3 }, true);

        var loaded = Fresh(File.ReadAllText(settings.ConfigFilePath));
        Assert.NotSame(settings, loaded);
        Assert.Equal(20001, loaded.SyncServerPort);
        Assert.Equal(750, loaded.VbaMonitorIntervalMs);
        Assert.True(loaded.LineNumberSyncEnabled);
        Assert.Equal(ExportMode.LocalDirectory, loaded.ExportModeSetting);
        Assert.Equal(3, loaded.GetWindowState("p1").ShowCmd);
    }

    /// <summary>
    /// The legacy true maps to 1 and false to 2, but only while ServerHostingMode is absent. Null
    /// falls back to 1, and a stored mode of 7 loads as 1.
    /// </summary>
    [Theory]
    [InlineData("{\"UsePluginBuiltInServices\": true}", 1)]
    [InlineData("{\"UsePluginBuiltInServices\": false}", 2)]
    [InlineData("{\"UsePluginBuiltInServices\": false, \"ServerHostingMode\": 3}", 3)]
    [InlineData("{\"UsePluginBuiltInServices\": null}", 1)]
    [InlineData("{\"ServerHostingMode\": 7}", 1)]
    public void LegacyHostingKeyIsMappedOnlyWithoutTheNewKey(string json, int mode)
    {
        Assert.Equal(mode, Fresh(json).ServerHostingMode);
    }

    [Fact]
    public void ResetRestoresDefaultsInMemoryOnly()
    {
        var settings = Fresh("{\"McpServerPort\": 9100, \"AutoStartServices\": false}");
        settings.Reset();
        Assert.Equal(8766, settings.McpServerPort);
        Assert.True(settings.AutoStartServices);
        // Reset changes memory only. The file keeps the old port until Save.
        Assert.Equal(9100, (int)SavedFile()["McpServerPort"]);
    }

    [Theory]
    [InlineData(80, 8766, 9877, 500, "同步服务器端口必须")]
    [InlineData(18765, 70000, 9877, 500, "MCP服务器端口必须")]
    [InlineData(18765, 18765, 9877, 500, "不能相同")]
    [InlineData(18765, 8766, 100, 500, "HTTP日志端口必须")]
    [InlineData(18765, 8766, 9877, 50, "监控间隔")]
    public void ValidateRefusesBadValuesInAMessageBox(int sync, int mcp, int log, int interval, string message)
    {
        var settings = AppSettings.Instance;
        settings.SyncServerPort = sync;
        settings.McpServerPort = mcp;
        settings.HttpLogPort = log;
        settings.VbaMonitorIntervalMs = interval;
        using (var driver = new ModalDriver(ModalDriver.Click("OK")))
        {
            Assert.False(settings.Validate());
            Assert.Equal("配置错误", Assert.Single(driver.Seen).Caption);
            Assert.Contains(message, driver.Seen[0].Text);
        }
    }

    [Theory]
    [InlineData(null, true)]
    [InlineData("Yes", true)]
    [InlineData("No", false)]
    public void ValidateAcceptsGoodValuesAndAsksAboutAMissingTraePath(string answer, bool valid)
    {
        var settings = AppSettings.Instance;
        settings.WorkspaceRootPath = Temp(false);
        // Mode 9 is replaced by 1 when Validate succeeds. When the answer is No, it stays 9 and
        // the workspace folder is not created.
        settings.ServerHostingMode = 9;
        // The TraeCmdPath file does not exist, which makes Validate ask a question. Without an
        // answer step, no window may appear.
        if (answer != null) settings.TraeCmdPath = Path.Combine(settings.WorkspaceRootPath, "trae.cmd");
        using (var driver = new ModalDriver(answer == null ? new ModalDriver.Step[0] : new[] { ModalDriver.Click(answer) }))
        {
            Assert.Equal(valid, settings.Validate());
            Assert.Equal(answer == null ? 0 : 1, driver.Seen.Count);
        }
        Assert.Equal(valid, Directory.Exists(settings.WorkspaceRootPath));
        Assert.Equal(valid ? 1 : 9, settings.ServerHostingMode);
    }

    // ---- 2. the settings dialog ----

    private static ModalDriver.Step EditDialog(Action<AppSettings> edit, string button)
    {
        return new ModalDriver.Step(button, form =>
        {
            Assert.IsType<SettingsDialog>(form);
            var grid = ModalDriver.Controls(form).OfType<PropertyGrid>().Single();
            // The dialog edits the shared instance itself, not a copy.
            Assert.Same(AppSettings.Instance, grid.SelectedObject);
            edit?.Invoke((AppSettings)grid.SelectedObject);
        });
    }

    [Fact]
    public void SettingsVerbOpensTheDialogWhoseOkSavesAndNotifies()
    {
        AppSettings notified = null;
        EventHandler<SettingsChangedEventArgs> handler = (s, e) => notified = e.Settings;
        AppSettings.AddSettingsChanged(handler);
        try
        {
            using (var driver = new ModalDriver(EditDialog(s => s.McpServerPort = 9200, "确定")))
            {
                var main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                // Main is non-public, hence reflection. The settings verb returns 0 after OK.
                Assert.Equal(0, main.Invoke(null, new object[] { new[] { "settings" } }));
                Assert.Equal("设置", Assert.Single(driver.Seen).Caption);
            }
        }
        finally
        {
            // The event is static, so a handler left attached would keep firing in later tests.
            AppSettings.RemoveSettingsChanged(handler);
        }
        Assert.Equal(9200, (int)SavedFile()["McpServerPort"]);
        Assert.Same(AppSettings.Instance, notified);
    }

    [Fact]
    public void DialogOkWithBadValuesStaysOpenAndCancelKeepsTheSavedFile()
    {
        var settings = AppSettings.Instance;
        string saved = File.ReadAllText(settings.ConfigFilePath);
        // The windows appear in order: the dialog (OK with clashing ports), the error box, then
        // the dialog again (Cancel).
        using (var driver = new ModalDriver(
            EditDialog(s => s.McpServerPort = s.SyncServerPort, "确定"),
            ModalDriver.Click("OK"),
            EditDialog(null, "取消")))
        {
            Assert.False(settings.ShowConfigDialog());
            Assert.Contains("不能相同", driver.Seen[1].Text);
            Assert.Equal(3, driver.Seen.Count);
        }
        Assert.Equal(saved, File.ReadAllText(settings.ConfigFilePath));
        // After Cancel, the edited port is back to its default in memory too.
        Assert.Equal(8766, settings.McpServerPort);
    }

    [Fact]
    public void DialogResetRestoresDefaultsThatOkSaves()
    {
        var settings = Fresh("{\"SyncServerPort\": 20002, \"DisableInCad\": false}");
        using (var driver = new ModalDriver(
            EditDialog(null, "重置"),
            EditDialog(s => Assert.Equal(18765, s.SyncServerPort), "确定")))
        {
            Assert.True(settings.ShowConfigDialog());
        }
        Assert.Equal(18765, (int)SavedFile()["SyncServerPort"]);
        // The file had false. Reset followed by OK saves the default, true.
        Assert.True((bool)SavedFile()["DisableInCad"]);
    }

    [Fact]
    public void FolderPathEditorBrowsesForAFolder()
    {
        string folder = Temp();
        var provider = new EditorServices();
        using (new ModalDriver(ModalDriver.Click("OK")))
        {
            Assert.Equal(folder, new FolderPathEditor().EditValue(null, provider, folder));
        }
    }

    // ---- 3. workspace ----

    [Fact]
    public void ResolveWorkspaceRootKeepsTheSavedRootElseDetectsAndSavesOne()
    {
        string root = Temp();
        Fresh(JsonConvert.SerializeObject(new { WorkspaceRootPath = root }));
        Assert.Equal(root, WorkspaceResolver.ResolveWorkspaceRoot());

        // With the saved root gone, the resolver falls back to Personal plus RootFolderName
        // without asking. It creates that folder and saves it as the root.
        Directory.Delete(root);
        string detected = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), soldador.src.Utils.WorkspaceNames.RootFolderName());
        using (var driver = new ModalDriver())
        {
            Assert.Equal(detected, WorkspaceResolver.ResolveWorkspaceRoot());
            Assert.Empty(driver.Seen);
        }
        Assert.True(Directory.Exists(detected));
        Assert.Equal(detected, (string)SavedFile()["WorkspaceRootPath"]);
    }

    [Fact]
    public void BuildFolderNameJoinsNameExtensionAndPathHash()
    {
        string host = Path.Combine(Temp(false), "Book.v2.xlsm");
        string hash;
        using (var sha = SHA256.Create())
        {
            // Suffix: SHA-256 of the UTF-8 normalized path, as BitConverter hex with the
            // replacement applied, cut to 8 characters.
            hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(PathResolver.NormalizePath(host))))
                .Replace(RuntimeProbe.zc(720574374), string.Empty).Substring(0, 8);
        }
        // Only the last dot becomes an underscore: "Book.v2.xlsm" gives "Book.v2_xlsm_" plus the
        // 8-character hash.
        Assert.Equal("Book.v2_xlsm_" + hash, WorkspaceResolver.BuildFolderName(host));
    }

    /// <summary>
    /// Matching ignores case, and a host path ending in "~1.tmp" matches the stored path without
    /// that suffix. An empty object, non-JSON content or a missing META means no match, and nothing
    /// is thrown.
    /// </summary>
    [Theory]
    [InlineData("/d/Book.xlsm", "/D/book.XLSM", true)]
    [InlineData("/d/Report.docx", "/d/Report.docx~1.tmp", true)]
    [InlineData("/d/Other.xlsm", "/d/Book.xlsm", false)]
    [InlineData("{}", "/d/Book.xlsm", false)]
    [InlineData("not json", "/d/Book.xlsm", false)]
    [InlineData(null, "/d/Book.xlsm", false)]
    public void IsMatchingMarkerComparesTheMetaPath(string stored, string host, bool matches)
    {
        string folder = Temp();
        if (stored != null) Meta(folder, stored.StartsWith("/") ? MetaFor(stored) : stored);
        Assert.Equal(matches, WorkspaceResolver.IsMatchingMarker(folder, host));
    }

    [Fact]
    public void MigrateWorkspacesMovesProjectsAndCountsSkipsClashesAndErrors()
    {
        string oldRoot = Temp(), newRoot = Temp(false);
        string moved = "/d/Moved.xlsm", clash = "/d/Clash.xlsm";
        Meta(Path.Combine(oldRoot, "a"), MetaFor(moved));
        File.WriteAllText(Path.Combine(oldRoot, "a", "Module1.bas"), "x");
        Directory.CreateDirectory(Path.Combine(oldRoot, "noMeta"));
        Meta(Path.Combine(oldRoot, "emptyPath"), "{\"Path\": \"\"}");
        Meta(Path.Combine(oldRoot, "clash"), MetaFor(clash));
        Directory.CreateDirectory(Path.Combine(newRoot, WorkspaceResolver.BuildFolderName(clash)));
        Meta(Path.Combine(oldRoot, "broken"), "not json");

        var report = WorkspaceResolver.MigrateWorkspaces(oldRoot, newRoot);

        // Folder "a" is moved. "noMeta" and "emptyPath" are skipped. "clash" hits an existing
        // target and is renamed in place. "broken" becomes an error that names it.
        Assert.Equal(1, report.MovedCount);
        Assert.Equal(2, report.SkippedCount);
        Assert.Equal(1, report.ClashCount);
        Assert.Equal(Path.Combine(newRoot, WorkspaceResolver.BuildFolderName(clash)), Assert.Single(report.Warnings));
        Assert.Contains("broken", Assert.Single(report.Errors));
        Assert.True(File.Exists(Path.Combine(newRoot, WorkspaceResolver.BuildFolderName(moved), "Module1.bas")));
        Assert.False(Directory.Exists(Path.Combine(oldRoot, "a")));
        // The renamed folder carries the current local date, so this expects the test to run
        // within one day.
        Assert.True(Directory.Exists(Path.Combine(oldRoot, "clash_旧版_" + DateTime.Now.ToString("yyyyMMdd") + "A")));
        // The new root's config file (CacheSnapshot) is written once.
        var config = JObject.Parse(File.ReadAllText(Path.Combine(newRoot, soldador.src.Utils.WorkspaceNames.ConfigFileName())));
        Assert.Equal(2, (int)config["APP_ID"]);
        Assert.Equal(newRoot, (string)config["Path"]);
        Assert.Equal(JTokenType.Date, config["UpdateTime"].Type);
    }

    [Theory]
    [InlineData("Yes", true)]
    [InlineData("No", false)]
    public void SaveOffersMigrationWhenTheRootChanges(string answer, bool moves)
    {
        string oldRoot = Temp(), newRoot = Temp(false), host = "/d/Book.xlsm";
        Meta(Path.Combine(oldRoot, "p"), MetaFor(host));
        var settings = Fresh(JsonConvert.SerializeObject(new { WorkspaceRootPath = oldRoot }));
        settings.WorkspaceRootPath = newRoot;
        // Yes leads to the confirmation and then a report box that needs OK. No leads to the
        // confirmation only.
        using (var driver = new ModalDriver(moves ? new[] { ModalDriver.Click(answer), ModalDriver.Click("OK") } : new[] { ModalDriver.Click(answer) }))
        {
            Assert.True(settings.Save());
            Assert.Equal("工作空间迁移确认", driver.Seen[0].Caption);
            Assert.Equal(moves ? 2 : 1, driver.Seen.Count);
            if (moves) Assert.Contains("导出目录数量：1个", driver.Seen[1].Text);
            // A second save with the same root asks nothing.
            Assert.True(settings.Save());
            Assert.Equal(moves ? 2 : 1, driver.Seen.Count);
        }
        Assert.Equal(moves, WorkspaceResolver.IsMatchingMarker(Path.Combine(newRoot, WorkspaceResolver.BuildFolderName(host)), host));
        Assert.Equal(newRoot, (string)SavedFile()["WorkspaceRootPath"]);
    }

    // ---- 4. export paths ----

    [Fact]
    public void ExportPathsFollowTheExportMode()
    {
        string root = Temp(), docs = Temp(), host = Path.Combine(docs, "Book.xlsm");
        // In mode 0 the export folder sits beside the host. Its name is built from the base name,
        // a fixed marker and the extension without its dot.
        string beside = Path.Combine(docs, "Book_\u2764\ufe0f_SELRIZOxlsm.htm");
        string workspace = Path.Combine(root, WorkspaceResolver.BuildFolderName(host));

        Fresh(JsonConvert.SerializeObject(new { WorkspaceRootPath = root, ExportModeSetting = 0 }));
        Assert.Equal(beside, PathResolver.GetExportPath(host));
        Assert.Equal(Path.Combine(beside, "components", "prod.min.js"), PathResolver.GetExportScriptPath(host));

        Fresh(JsonConvert.SerializeObject(new { WorkspaceRootPath = root, ExportModeSetting = 1 }));
        Assert.Equal(workspace, PathResolver.GetExportPath(host));
        Assert.Equal(Path.Combine(workspace, "components", "prod.min.js"), PathResolver.GetExportScriptPath(host));
        // A folder beside the host that carries the host's META is kept.
        Meta(beside, MetaFor(host));
        // In mode 1, a beside-host folder whose META names this host takes precedence over the
        // workspace folder.
        Assert.Equal(beside, PathResolver.GetExportPath(host));
    }

    // ---- 5. ConfigLoader / ServerConfig ----

    [Fact]
    public void ServersUseThePortsSavedInTheSettings()
    {
        // Port 0 lets the OS pick a free port. The listener is stopped so SyncServer can bind that
        // port.
        var probe = new TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        int syncPort = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Fresh(JsonConvert.SerializeObject(new { SyncServerPort = syncPort, McpServerPort = 9300 }));

        // Both servers take their ports from the settings at construction.
        Assert.Equal(9300, new soldador.McpServer(null).Port);
        Assert.Equal(syncPort, typeof(SyncServer2).GetField("_listenPort", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(new SyncServer2()));

        var server = new SyncServer();
        try
        {
            server.Start();
            using (var client = new TcpClient())
            {
                client.Connect(System.Net.IPAddress.Loopback, syncPort);
                Assert.True(client.Connected);
            }
        }
        finally
        {
            server.Stop();
        }
    }

    /// <summary>A PropertyGrid's editor service, as a UITypeEditor asks for it.</summary>
    private sealed class EditorServices : IServiceProvider, System.Windows.Forms.Design.IWindowsFormsEditorService
    {
        /// <summary>
        /// The editor service is returned for its own type only. Any other request gets null.
        /// </summary>
        public object GetService(Type serviceType) => serviceType == typeof(System.Windows.Forms.Design.IWindowsFormsEditorService) ? this : null;
        public void CloseDropDown() { }
        public void DropDownControl(Control control) { }
        /// <summary>
        /// The dialog is shown modally, so a ModalDriver step answers it.
        /// </summary>
        public DialogResult ShowDialog(Form dialog) => dialog.ShowDialog();
    }
}

/// <summary>
/// Answers the modal windows the code under test opens (message boxes, dialogs) from a WinForms
/// timer on the test's own thread, whose modal loop runs the timer, so no window waits for a
/// person. Each step acts on the newest visible window: an optional check or edit, then a click on
/// the button with the given text (Mono's message boxes say OK, Yes, No). Seen records each window
/// a step acted on. After 10 s every open window is closed, so a test fails instead of hanging.
/// </summary>
internal sealed class ModalDriver : IDisposable
{
    internal sealed class Step
    {
        public readonly string Button;
        public readonly Action<Form> Act;
        public Step(string button, Action<Form> act) { Button = button; Act = act; }
    }

    internal sealed class Window
    {
        public string Caption, Text;
    }

    public static Step Click(string button) => new Step(button, null);

    public readonly List<Window> Seen = new List<Window>();
    private readonly Queue<Step> steps;
    /// <summary>
    /// This is the WinForms timer, so ticks run on the test thread's message loop, including inside
    /// modal loops.
    /// </summary>
    private readonly Timer timer = new Timer { Interval = 50 };
    /// <summary>
    /// The 10-second limit counts from construction, not from the first window.
    /// </summary>
    private readonly DateTime deadline = DateTime.Now.AddSeconds(10);
    private bool clicking;
    private Exception failure;

    public ModalDriver(params Step[] steps)
    {
        this.steps = new Queue<Step>(steps);
        timer.Tick += OnTick;
        timer.Start();
    }

    public static IEnumerable<Control> Controls(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (var inner in Controls(child)) yield return inner;
        }
    }

    private void OnTick(object sender, EventArgs e)
    {
        // The newest visible form is taken to be last in OpenForms.
        var windows = Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToArray();
        // The deadline check comes before the step checks, so a window nobody expected is still
        // closed.
        if (DateTime.Now > deadline)
        {
            foreach (var form in windows) form.Close();
            return;
        }
        // The clicking flag stops a second step from being dequeued against the same window while
        // the posted click is still pending.
        if (clicking || steps.Count == 0 || windows.Length == 0) return;
        var top = windows.Last();
        var step = steps.Dequeue();
        // Mono's message box draws its text itself and keeps it in this field.
        var text = top.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
        // Text stays null for forms that lack the message-box field, such as SettingsDialog.
        Seen.Add(new Window { Caption = top.Text, Text = (string)text?.GetValue(top) });
        Button button;
        try
        {
            step.Act?.Invoke(top);
            // First throws when no button has that text. The catch turns this into a test failure
            // instead of a hang.
            button = Controls(top).OfType<Button>().First(b => b.Text == step.Button);
        }
        catch (Exception ex)
        {
            // A failed check ends the test: the windows close and Dispose reports it.
            failure = ex;
            foreach (var form in windows) form.Close();
            return;
        }
        // Clicked outside the tick, so a window the click opens is answered by later ticks.
        clicking = true;
        // Posting the click lets this tick return first. A modal window the click opens then runs
        // its own loop, in which the timer keeps ticking.
        top.BeginInvoke((Action)(() => { clicking = false; button.PerformClick(); }));
    }

    public void Dispose()
    {
        timer.Stop();
        timer.Dispose();
        // A step failure is raised before the leftover-steps check, so the real cause is reported.
        if (failure != null) throw new Exception("a step failed", failure);
        // Every step must have been used. A window that was expected but never opened fails the
        // test.
        Assert.Empty(steps);
    }
}
