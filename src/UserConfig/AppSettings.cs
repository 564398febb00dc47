/*
 * Holds the add-in's user settings as one lazily created, process-wide object that is read from
 * and written to a JSON file under the roaming application-data folder. The first read of Instance
 * builds the object with defaults, then Load overlays stored values, maps a legacy hosting key and
 * writes the file back when it is missing. Save serializes every [JsonProperty] member, raises the
 * static persisted event, and asks to migrate workspace data when the root folder changed since
 * the last load or save. Validate checks ports, interval, tool path and workspace folder with
 * message boxes before a caller saves, and the window-placement helpers keep per-project state in
 * the same file.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace soldador.UserConfig
{
    /// <summary>
    /// 应用程序配置设置
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class AppSettings
    {
        /// <summary>
        /// Volatile so that a thread skipping the lock in Instance sees the fully loaded object and
        /// not a stale null.
        /// </summary>
        private static volatile AppSettings _instance;
        private static readonly object _lock = new object();
        /// <summary>
        /// Fixed at construction; CopyFrom never replaces it because it is a field, not a
        /// [JsonProperty] property.
        /// </summary>
        private readonly string _configFilePath;

        // 内部状态：记录上次加载/保存时的工作空间根目录，用于判断是否需要迁移
        [JsonIgnore] private string _lastKnownWorkspaceRoot;

        // 配置文件持久化事件
        private static event EventHandler<SettingsChangedEventArgs> ConfigPersisted;

        // 私有构造函数
        private AppSettings()
        {
            // Resolves to the current user's roaming AppData, then a "selrizo" folder, then
            // config.json.
            _configFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "selrizo",
                "config.json");
            // Defaults are applied before any load, so values the file lacks keep these.
            SetDefaults();
        }

        /// <summary>
        /// 获取配置实例（全局唯一实例）
        /// </summary>
        public static AppSettings Instance
        {
            get
            {
                // Double-checked locking: the cheap null test avoids taking the lock on every
                // access once the instance exists.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            // The object is loaded fully before it is published to _instance, so
                            // no caller ever receives a half-loaded settings object.
                            var settings = new AppSettings();
                            settings.Load();
                            _instance = settings;
                        }
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// 订阅配置保存事件
        /// </summary>
        internal static void AddSettingsChanged(EventHandler<SettingsChangedEventArgs> handler)
        {
            // The event is static, so a handler stays referenced until RemoveSettingsChanged is
            // called with the same delegate.
            ConfigPersisted += handler;
        }

        /// <summary>
        /// 取消订阅配置保存事件
        /// </summary>
        internal static void RemoveSettingsChanged(EventHandler<SettingsChangedEventArgs> handler)
        {
            ConfigPersisted -= handler;
        }

        /// <summary>
        /// 设置默认值
        /// </summary>
        private void SetDefaults()
        {
            // All three default ports differ and fall within 1024-65535, so fresh defaults pass
            // the port checks in Validate.
            SyncServerPort = 18765;
            McpServerPort = 8766;
            HttpLogPort = 9877;
            EnableMouseHoverActivation = false;
            TraeCmdPath = string.Empty;
            AutoStartServices = true;
            ForceSyncOnVbaActivate = false;
            SkipVbeModuleMirrorWhenExternalForeground = false;
            LineNumberSyncEnabled = false;
            CursorColumnSyncEnabled = false;
            VbaMonitorIntervalMs = 500;
            ServerHostingMode = 1;
            AutoCheckUpdate = true;
            DisableInCad = true;
            PreserveUserFormBackupOnGenerate = false;
            // A new empty dictionary each time, so Reset also drops every remembered window
            // placement.
            TraeWindowStatesByProject = new Dictionary<string, WindowPlacement>();
            // 默认入口：所有 VBA 工程统一导出到工作空间目录
            ExportModeSetting = ExportMode.CustomWorkspace;
            // The root is resolved on disk here rather than left empty, and the Load path repeats
            // this if the stored value is empty.
            WorkspaceRootPath = WorkspaceResolver.FindWorkspaceFolder();
            WorkspaceVersion = 2;
        }

        /// <summary>
        /// 加载配置文件
        /// </summary>
        public void Load()
        {
            try
            {
                // Without a file the defaults are written out at once, so the next start reads a
                // complete file.
                if (File.Exists(_configFilePath))
                {
                    var json = File.ReadAllText(_configFilePath);
                    // The copy is deserialized into a separate object and merged through CopyFrom,
                    // since the singleton itself cannot be the deserialization target.
                    var settings = JsonConvert.DeserializeObject<AppSettings>(json);
                    if (settings != null)
                    {
                        CopyFrom(settings);
                    }

                    // 兼容旧配置：仅存在旧键 UsePluginBuiltInServices 时按 true→1、false→2 映射（原先 true 表示进程外、false 表示进程内）
                    var root = JObject.Parse(json);
                    if (!root.ContainsKey("ServerHostingMode")
                        && root.TryGetValue("UsePluginBuiltInServices", out var legacyToken)
                        && legacyToken.Type != JTokenType.Null)
                    {
                        // Example: a file holding only UsePluginBuiltInServices: false gets
                        // ServerHostingMode 2; one holding true gets 1.
                        ServerHostingMode = legacyToken.Value<bool>() ? 1 : 2; // 1=进程外 2=进程内
                    }
                    else if (!root.ContainsKey("ServerHostingMode"))
                    {
                        // 首次加载默认采用进程外，减少宿主内存占用
                        ServerHostingMode = 1;
                    }

                    // Any stored value outside 1-3, such as 0 or 9, is turned into 1 here.
                    NormalizeServerHostingMode();
                }
                else
                {
                    // 没有配置文件，保存默认配置
                    Save();
                }

                // 确保工作空间根目录不为空
                if (string.IsNullOrEmpty(WorkspaceRootPath))
                {
                    // The Save here sees _lastKnownWorkspaceRoot still null, so it never prompts
                    // for migration.
                    WorkspaceRootPath = WorkspaceResolver.FindWorkspaceFolder();
                    Save();
                }

                // Records the loaded root as the baseline Save compares against; if anything above
                // throws, the catch below leaves this null and the next Save will not offer
                // migration.
                _lastKnownWorkspaceRoot = WorkspaceRootPath;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 保存配置文件（JSON）。当工作空间根目录发生变化时，询问是否迁移数据到新根目录。
        /// </summary>
        public bool Save()
        {
            try
            {
                // The root is compared before the file is written so the old value is still known.
                var oldRoot = _lastKnownWorkspaceRoot;
                var newRoot = WorkspaceRootPath;

                // Migration is offered only when both roots are non-empty, differ ignoring case,
                // and the old folder still exists; for example "D:\WS" to "d:\ws" raises no
                // prompt.
                bool migrateNeeded = !string.IsNullOrEmpty(oldRoot)
                                     && !string.IsNullOrEmpty(newRoot)
                                     && !string.Equals(oldRoot, newRoot, StringComparison.OrdinalIgnoreCase)
                                     && Directory.Exists(oldRoot);

                var json = JsonConvert.SerializeObject(this, Formatting.Indented);
                var configDir = Path.GetDirectoryName(_configFilePath);
                if (!string.IsNullOrEmpty(configDir) && !Directory.Exists(configDir))
                {
                    Directory.CreateDirectory(configDir);
                }

                // Overwrites the whole file; properties without [JsonProperty], such as
                // ConfigFilePath, never reach it.
                File.WriteAllText(_configFilePath, json);
                // Updated before the prompt, so a later Save with the same root does not ask again
                // even if the user declined.
                _lastKnownWorkspaceRoot = newRoot;

                if (migrateNeeded)
                {
                    // 工作空间根目录发生变化，询问是否迁移数据
                    PromptWorkspaceMigration(oldRoot, newRoot);
                }

                // Raised after any migration prompt; an exception from a handler lands in the
                // catch below and makes Save return false even though the file was already
                // written.
                ConfigPersisted?.Invoke(this, new SettingsChangedEventArgs(this));

                return true;
            }
            catch (Exception)
            {
                // Any failure, such as an unwritable folder, is reported only through this false
                // result.
                return false;
            }
        }

        /// <summary>
        /// 询问并将工作空间数据迁移到新目录
        /// </summary>
        private void PromptWorkspaceMigration(string oldRoot, string newRoot)
        {
            // Blocks on a modal dialog, so Save must run on a thread that can show UI when the
            // root may have changed.
            var result = MessageBox.Show(
                "工作空间目录已变更：" + oldRoot + " → " + newRoot + "\n是否将原工作空间中的导出内容与备份复制到新的工作空间目录？",
                "工作空间迁移确认",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result != DialogResult.Yes)
            {
                return;
            }

            // 执行工作空间数据迁移
            var migration = WorkspaceResolver.MigrateWorkspaces(oldRoot, newRoot);

            var sb = new StringBuilder("工作空间数据迁移已完成。\n");
            sb.AppendLine();
            sb.AppendLine(string.Format("导出目录数量：{0}个", migration.MovedCount));
            sb.AppendLine(string.Format("导出文件数量：{0}个", migration.SkippedCount));
            // The optional lines appear only when their counts are non-zero, and the icon switches
            // to a warning when any error was reported.
            if (migration.ClashCount > 0)
            {
                sb.AppendLine(string.Format("备份目录数量：{0}个", migration.ClashCount));
            }
            if (migration.Errors.Count > 0)
            {
                sb.AppendLine("以下目录可能丢失：" + string.Join("、", migration.Errors));
            }

            MessageBox.Show(sb.ToString(), "工作空间迁移报告",
                MessageBoxButtons.OK,
                migration.Errors.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }

        /// <summary>
        /// 重置为默认值
        /// </summary>
        public void Reset()
        {
            // Does not save or touch _lastKnownWorkspaceRoot, so a following Save compares the old
            // root with the freshly resolved one and may offer migration.
            SetDefaults();
        }

        /// <summary>
        /// 验证配置
        /// </summary>
        /// <returns>验证是否通过</returns>
        public bool Validate()
        {
            // 验证同步端口范围
            if (SyncServerPort < 1024 || SyncServerPort > 65535)
            {
                MessageBox.Show("同步服务器端口必须在 1024-65535 之间！", "配置错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // 验证MCP端口范围
            if (McpServerPort < 1024 || McpServerPort > 65535)
            {
                MessageBox.Show("MCP服务器端口必须在 1024-65535 之间！", "配置错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // 验证端口不能相同
            if (SyncServerPort == McpServerPort || SyncServerPort == HttpLogPort || McpServerPort == HttpLogPort)
            {
                MessageBox.Show("同步端口、MCP端口和HTTP日志端口不能相同！", "配置错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // 验证HTTP日志端口范围
            if (HttpLogPort < 1024 || HttpLogPort > 65535)
            {
                MessageBox.Show("HTTP日志端口必须在 1024-65535 之间！", "配置错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // 验证Trae路径（如果指定）
            if (!string.IsNullOrEmpty(TraeCmdPath) && !File.Exists(TraeCmdPath))
            {
                // A missing tool path only asks; answering Yes lets validation continue.
                if (MessageBox.Show("Trae命令路径不存在，是否继续保存？", "路径验证",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
                {
                    return false;
                }
            }

            // 验证监控间隔
            if (VbaMonitorIntervalMs < 100 || VbaMonitorIntervalMs > 10000)
            {
                MessageBox.Show("监控间隔必须在 100-10000 毫秒之间！", "配置错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // Validation also mutates state: an out-of-range hosting mode becomes 1 here.
            NormalizeServerHostingMode();

            // 验证工作空间根目录（如果开启了自定义工作空间导出，根目录必须有效）
            if (ExportModeSetting == ExportMode.CustomWorkspace && !string.IsNullOrEmpty(WorkspaceRootPath))
            {
                try
                {
                    if (!Directory.Exists(WorkspaceRootPath))
                    {
                        Directory.CreateDirectory(WorkspaceRootPath);
                    }
                }
                catch
                {
                    MessageBox.Show("工作空间根目录无法创建或不可访问：" + WorkspaceRootPath,
                        "配置错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 从另一个配置对象复制值（用于加载时合并配置）
        /// </summary>
        private void CopyFrom(AppSettings other)
        {
            // Public and internal properties that are writable and carry [JsonProperty] are
            // copied, so the internal ExportModeSetting is read back as well.
            foreach (var prop in typeof(AppSettings).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
            {
                // Writable public and internal properties marked [JsonProperty] are copied;
                // ConfigFilePath has neither a setter nor the attribute and is skipped.
                if (prop.CanWrite && prop.GetCustomAttributes(typeof(JsonPropertyAttribute), false)
                        .Length > 0)
                {
                    // Values are assigned by reference, so the dictionary object from the
                    // deserialized copy becomes this instance's dictionary.
                    var value = prop.GetValue(other, null);
                    prop.SetValue(this, value, null);
                }
            }

            // 确保字典不为空
            if (TraeWindowStatesByProject == null)
            {
                // A file storing null for the dictionary would otherwise leave later lookups to
                // meet a null.
                TraeWindowStatesByProject = new Dictionary<string, WindowPlacement>();
            }
        }

        /// <summary>
        /// 显示配置对话框
        /// </summary>
        public bool ShowConfigDialog(IWin32Window owner = null)
        {
            // Returns true only when the dialog closes with OK; this method itself neither
            // validates nor saves.
            using (var dlg = new SettingsDialog())
            {
                return dlg.ShowDialog(owner) == DialogResult.OK;
            }
        }

        /// <summary>
        /// 配置文件路径（只读）
        /// </summary>
        [Category("运行时信息")]
        [DisplayName("配置文件路径")]
        [Description("当前配置文件的路径")]
        [ReadOnly(true)]
        public string ConfigFilePath => _configFilePath;

        /// <summary>
        /// 同步服务器端口
        /// </summary>
        [JsonProperty]
        [Category("服务器设置")]
        [DisplayName("同步服务器端口")]
        [Description("用于与VSCode同步的服务器端口号（1024-65535）")]
        public int SyncServerPort { get; set; }

        /// <summary>
        /// MCP服务器端口
        /// </summary>
        [JsonProperty]
        [Category("服务器设置")]
        [DisplayName("MCP服务器端口")]
        [Description("MCP协议服务器端口号（1024-65535）")]
        public int McpServerPort { get; set; }

        /// <summary>
        /// HTTP日志端口
        /// </summary>
        [JsonProperty]
        [Category("服务器设置")]
        [DisplayName("HTTP日志端口")]
        [Description("HTTP日志服务器端口号（1024-65535），默认9877")]
        public int HttpLogPort { get; set; }

        /// <summary>
        /// 是否启用鼠标滑过激活
        /// </summary>
        [JsonProperty]
        [Category("功能设置")]
        [DisplayName("启用鼠标滑过激活")]
        [Description("当鼠标滑过VBE窗口时自动激活同步")]
        public bool EnableMouseHoverActivation { get; set; }

        /// <summary>
        /// 是否自动启动服务
        /// </summary>
        [JsonProperty]
        [Category("功能设置")]
        [DisplayName("自动启动服务")]
        [Description("启动Excel时自动启动同步服务")]
        public bool AutoStartServices { get; set; }

        /// <summary>
        /// 是否在VBA激活时强制从VSCode同步（VSCode → VBA）
        /// </summary>
        [JsonProperty]
        [Category("同步设置")]
        [DisplayName("激活时强制同步")]
        [Description("从VBA外点击VBA窗口激活时，强制从VSCode同步代码到VBA")]
        public bool ForceSyncOnVbaActivate { get; set; }

        /// <summary>
        /// VSCode/Trae 在前台时禁止 VBE 模块镜像
        /// </summary>
        [JsonProperty]
        [Category("同步设置")]
        [DisplayName("外部为前台时不镜像VBE")]
        [Description("当 VSCode/Trae 在前台时，不在 VBE 内切换 ActiveCodePane（可避免窗口闪一下）。开启后 VBE 中模块可能与编辑器不一致，切到 VBE 后会再同步。默认关闭。")]
        public bool SkipVbeModuleMirrorWhenExternalForeground { get; set; }

        /// <summary>
        /// VBA监控间隔（毫秒）
        /// </summary>
        [JsonProperty]
        [Category("同步设置")]
        [DisplayName("监控间隔(毫秒)")]
        [Description("VBA监控变化的定时器间隔，单位毫秒（100-10000）")]
        public int VbaMonitorIntervalMs { get; set; }

        /// <summary>
        /// 是否启用行号/滚动位置同步（关闭时完全不处理编辑器可见首行及 VBA 顶行）
        /// </summary>
        [JsonProperty]
        [Category("同步设置")]
        [DisplayName("同步行号与滚动位置")]
        [Description("与 VSCode/Cursor 中「VBA Sync › 同步行号」一致。关闭时不双向同步行号与编辑器可见区域顶部行（省资源，低配机建议关）。默认关闭。")]
        [DefaultValue(false)]
        public bool LineNumberSyncEnabled { get; set; }

        /// <summary>
        /// 是否启用光标列位置同步（VBA↔编辑器列号换算；关闭时不做列调整）
        /// </summary>
        [JsonProperty]
        [Category("同步设置")]
        [DisplayName("同步光标列位置")]
        [Description("与 VSCode/Cursor 中「VBA Sync › 同步光标列」一致。关闭时不做 VBA↔编辑器列号换算（省资源）。默认关闭。开启时通常需同时有行号以便定位。")]
        [DefaultValue(false)]
        public bool CursorColumnSyncEnabled { get; set; }

        /// <summary>Trae命令路径</summary>
        [JsonProperty]
        [Category("路径设置")]
        [DisplayName("Trae命令路径")]
        [Description("trae.cmd的完整路径")]
        [Editor(typeof(FilePathEditor), typeof(UITypeEditor))]
        public string TraeCmdPath { get; set; }

        /// <summary>按项目存储Trae窗口状态（程序内部记住，不暴露到界面）</summary>
        [JsonProperty]
        [Browsable(false)]
        public Dictionary<string, WindowPlacement> TraeWindowStatesByProject { get; set; }

        /// <summary>
        /// 是否自动检查更新
        /// </summary>
        [JsonProperty]
        [Category("功能设置")]
        [DisplayName("自动检查更新")]
        [Description("启动Excel时自动检查VSCode插件更新")]
        public bool AutoCheckUpdate { get; set; }

        /// <summary>
        /// 服务承载模式：1=进程外 selrizo-server（推荐默认，减内存）；2=进程内本地插件承载管线；3=进程外（与 1 同语义，预留扩展）
        /// </summary>
        [JsonProperty]
        [Category("服务器设置")]
        [DisplayName("服务承载模式")]
        [Description("1=进程外 selrizo-server（推荐默认）；2=进程内插件承载；3=进程外（与 1 同语义，预留）。修改后需重启宿主生效。")]
        [DefaultValue(1)]
        public int ServerHostingMode { get; set; }

        /// <summary>
        /// Maps anything outside 1-3 back to the default 1; for example, 4 becomes 1 while 2 and 3
        /// are kept.
        /// </summary>
        public void NormalizeServerHostingMode()
        {
            if (ServerHostingMode < 1 || ServerHostingMode > 3)
                ServerHostingMode = 1;
        }

        /// <summary>
        /// Normalizes first, so a stored 7 is rewritten to 1 and the method returns true; only mode
        /// 2 yields false.
        /// </summary>
        public bool PrefersExternalServerHost()
        {
            NormalizeServerHostingMode();
            return ServerHostingMode == 1 || ServerHostingMode == 3;
        }

        /// <summary>
        /// CAD 兼容性开关：当宿主程序为 AutoCAD、ZWCAD 等 CAD 软件时，
        /// 阻止插件完整初始化以避免本地环境冲突导致 CAD 崩溃。
        /// </summary>
        [JsonProperty]
        [Category("兼容性设置")]
        [DisplayName("在CAD中禁用插件")]
        [Description("当宿主进程为 AutoCAD、ZWCAD 等 CAD 软件时，跳过插件初始化以避免崩溃。默认开启。")]
        public bool DisableInCad { get; set; }

        /// <summary>
        /// 窗体生成时是否保留备份：true 时将原窗体重命名为「原名_bak」再生成新窗体；false 时直接覆盖不备份。预览窗体上的「保留备份」勾选项与此同步。
        /// </summary>
        [JsonProperty]
        [Category("窗体设计")]
        [DisplayName("窗体生成保留备份")]
        [Description("开启时，从预览窗口更新已有窗体会先将原窗体重命名为「原名_bak」再生成新窗体；关闭则直接覆盖。预览窗口上的「保留备份」复选框会同步此选项。默认关闭（不勾选）。")]
        [DefaultValue(false)]
        public bool PreserveUserFormBackupOnGenerate { get; set; }

        // 导出方式（内部：不单独暴露给用户）
        [JsonProperty]
        [Category("工作空间设置")]
        [DisplayName("导出方式")]
        [Description("当前目录导出：导出到宿主文件旁边（旧行为）；自定义工作空间导出：导出到统一工作空间目录")]
        [DefaultValue(ExportMode.CustomWorkspace)]
        [TypeConverter(typeof(ExportModeConverter))]
        internal ExportMode ExportModeSetting { get; set; }

        /// <summary>
        /// 工作空间根目录：所有 VBA 工程统一导出的根路径。<br />
        /// 留空时自动选择最大的非系统固定盘。
        /// </summary>
        [JsonProperty]
        [Category("工作空间设置")]
        [DisplayName("工作空间根目录")]
        [Description("所有 VBA 工程统一存放的根目录。留空则自动选择最大非系统固定盘")]
        [Editor(typeof(FolderPathEditor), typeof(UITypeEditor))]
        public string WorkspaceRootPath { get; set; }

        /// <summary>
        /// 工作空间版本（内部字段）
        /// </summary>
        [JsonProperty]
        [Browsable(false)]
        public int WorkspaceVersion { get; set; }

        /// <summary>
        /// 获取指定工程的窗口状态
        /// </summary>
        internal WindowPlacement GetWindowState(string projectKey)
        {
            // Null, empty or whitespace keys are treated as having no stored state.
            if (string.IsNullOrWhiteSpace(projectKey))
            {
                return null;
            }

            // Lazily restores the dictionary so a lookup never meets a null.
            if (TraeWindowStatesByProject == null)
            {
                TraeWindowStatesByProject = new Dictionary<string, WindowPlacement>();
            }

            WindowPlacement state;
            // Keys use the dictionary's own comparer; the one created in this class is the
            // default, case-sensitive string comparison.
            if (!TraeWindowStatesByProject.TryGetValue(projectKey, out state))
            {
                return null;
            }

            return state;
        }

        /// <summary>
        /// 保存指定工程的窗口状态
        /// </summary>
        internal void SetWindowState(string projectKey, WindowPlacement state, bool persistImmediately)
        {
            // Invalid keys or a null state are ignored silently, so null can never be stored as a
            // placement.
            if (string.IsNullOrWhiteSpace(projectKey) || state == null)
            {
                return;
            }

            if (TraeWindowStatesByProject == null)
            {
                TraeWindowStatesByProject = new Dictionary<string, WindowPlacement>();
            }

            // Replaces any earlier placement for the same key.
            TraeWindowStatesByProject[projectKey] = state;
            // When false the change stays in memory and reaches disk only with the next Save from
            // anywhere in the program.
            if (persistImmediately)
            {
                Save();
            }
        }
    }
}
