/*
 * Writes and removes per-component backup files under backupRoot and, when a sync server has
 * connections, brackets each change with start and end messages so that connected clients receive
 * the changed path relative to backupRoot. SaveItem gets a target path from GetItemPath and writes
 * either a form export or the module's full code text. For non-form components it then records the
 * component in services.json through UpdateSettingsFile, which labels the entry with GetTypeName.
 * DeleteItem removes the matching backup and its JSON entry. Both methods sync only when enabled
 * is false, swallow any exception, and still send the end message from finally once a start was
 * sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

internal sealed partial class ProjectWatcher
{
    private void SaveItem(dynamic component)
    {
        // Computed before the try so that the finally block can use the same key for the end
        // message.
        string projectKey = ComputeProjectKey();
        bool shouldSync = !enabled;
        bool syncStarted = false;
        string path = null;
        try
        {
            if (shouldSync && syncServer != null && syncServer.HasConnections() && !string.IsNullOrEmpty(projectKey))
            {
                syncServer.SendMessage(SyncMessage.CreateSyncStart(projectKey));
                // syncStarted records that a start went out, so the end message is sent exactly
                // when a start was, even after an early return or an exception.
                syncStarted = true;
            }

            path = GetItemPath(component);
            // An empty path writes nothing, but finally still sends the end message if a start was
            // sent, with no payload between them.
            if (string.IsNullOrEmpty(path)) return;

            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Type 3 runs a documentation export into the target directory and then SaveFormItem,
            // and it skips UpdateSettingsFile; every other type is written as plain code text.
            if ((int)component.Type == 3)
            {
                ComTypeDocumentationExporter.ExportForm(component, directory, false);
                SaveFormItem(component, path);
            }
            else
            {
                string code = string.Empty;
                // With zero lines the code stays empty and an empty file is written, so Lines is
                // never called with a count of zero.
                if (component.CodeModule.CountOfLines > 0)
                {
                    code = component.CodeModule.Lines[1, component.CodeModule.CountOfLines];
                }
                // UTF8Encoding(false) writes the text without a byte order mark.
                File.WriteAllText(path, code, new UTF8Encoding(false));
                File.SetLastWriteTime(path, DateTime.Now);
                UpdateSettingsFile(component, path);
            }

            if (shouldSync && syncServer != null && syncServer.HasConnections() && !string.IsNullOrEmpty(projectKey))
            {
                // Example: backupRoot "C:\b" and path "C:\b\modules\A.bas" give "modules/A.bas".
                // The Length + 1 skips the separator after the root.
                string relativePath = path.Substring(this.backupRoot.Length + 1).Replace('\\', '/');
                syncServer.SendSyncPayload(projectKey, new List<string> { relativePath }, null);
            }
        }
        catch (Exception) { }
        finally
        {
            if (syncStarted)
            {
                syncServer.SendMessage(SyncMessage.CreateSyncEnd(projectKey));
            }
        }
    }

    /// <summary>
    /// Removes a component's backup by trying a folder first, then fixed file locations, then a
    /// name match in a further folder. The JSON entry is removed even when no file was found.
    /// </summary>
    private void DeleteItem(string name)
    {
        string projectKey = ComputeProjectKey();
        bool shouldSync = !enabled;
        bool syncStarted = false;
        string deletedPath = null;
        try
        {
            if (shouldSync && syncServer != null && syncServer.HasConnections() && !string.IsNullOrEmpty(projectKey))
            {
                syncServer.SendMessage(SyncMessage.CreateSyncStart(projectKey));
                syncStarted = true;
            }

            // If this folder exists, it alone is deleted, and neither the file candidates nor the
            // further folder is tried.
            string folderPath = Path.Combine(this.backupRoot, RuntimeProbe.zc(720586597), name);
            if (Directory.Exists(folderPath))
            {
                Directory.Delete(folderPath, true);
                deletedPath = folderPath;
            }
            else
            {
                string[] candidates = new string[]
                {
                    Path.Combine(this.backupRoot, RuntimeProbe.zc(720586525), name + RuntimeProbe.zc(720585598)),
                    Path.Combine(this.backupRoot, RuntimeProbe.zc(720586518), name + RuntimeProbe.zc(720585587)),
                    // The files SaveItem writes (GetItemPath, VbaModuleManager's export layout).
                    Path.Combine(this.backupRoot, "modules", name + ".bas"),
                    Path.Combine(this.backupRoot, "classes", name + ".cls"),
                    Path.Combine(this.backupRoot, "forms", name + ".frm"),
                    Path.Combine(this.backupRoot, "documents", name + ".cls")
                };
                foreach (string candidate in candidates)
                {
                    // Every candidate is checked. If several exist, deletedPath names the last one
                    // deleted.
                    if (File.Exists(candidate))
                    {
                        File.Delete(candidate);
                        deletedPath = candidate;
                    }
                }

                string otherFolder = Path.Combine(this.backupRoot, RuntimeProbe.zc(720586622));
                if (Directory.Exists(otherFolder))
                {
                    // Names are compared without extension and case-insensitively, either exactly
                    // or as a prefix made of the name plus a suffix; the break means only the
                    // first match is deleted.
                    foreach (string file in Directory.GetFiles(otherFolder, RuntimeProbe.zc(720585078)))
                    {
                        string fileName = Path.GetFileNameWithoutExtension(file);
                        if (fileName.StartsWith(name + RuntimeProbe.zc(720585034), StringComparison.OrdinalIgnoreCase) || fileName.Equals(name, StringComparison.OrdinalIgnoreCase))
                        {
                            File.Delete(file);
                            deletedPath = file;
                            break;
                        }
                    }
                }
            }

            RemoveFromJson(name);

            // A payload goes out only when something was deleted. When several candidates were
            // removed, only the last path is sent.
            if (shouldSync && syncServer != null && syncServer.HasConnections() && !string.IsNullOrEmpty(projectKey) && !string.IsNullOrEmpty(deletedPath))
            {
                string relativePath = deletedPath.Substring(this.backupRoot.Length + 1).Replace('\\', '/');
                syncServer.SendSyncPayload(projectKey, new List<string> { relativePath }, null);
            }
        }
        catch (Exception) { }
        finally
        {
            if (syncStarted)
            {
                syncServer.SendMessage(SyncMessage.CreateSyncEnd(projectKey));
            }
        }
    }

    /// <summary>
    /// Only updates an existing services.json; if the file is absent, no entry is written. Entries
    /// are keyed by component name, so saving again replaces the earlier entry. Any failure is
    /// ignored.
    /// </summary>
    private void UpdateSettingsFile(dynamic component, string path)
    {
        try
        {
            string settingsPath = Path.Combine(this.backupRoot, "services.json");
            if (!File.Exists(settingsPath)) return;
            var settings = JObject.Parse(FileStore.ReadText(settingsPath));
            // Creates the services object when it is missing, so the indexed assignment below has
            // a parent to write into.
            if (settings["services"] == null) settings["services"] = new JObject();
            string relativePath = path.Substring(this.backupRoot.Length + 1).Replace('\\', '/');
            string typeName = GetTypeName((int)component.Type);
            var entry = new JObject();
            entry["name"] = component.Name;
            entry["type"] = typeName;
            entry["file"] = relativePath;
            // Local time in 24-hour form, for example "2024-01-31 14:05:09".
            entry["saved_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            settings["services"][component.Name] = entry;
            FileStore.SaveWithBackup(settingsPath, settings.ToString(Formatting.Indented));
        }
        catch { }
    }

    /// <summary>
    /// Any code not listed falls back to "nginx", the same label as code 1.
    /// </summary>
    private string GetTypeName(int type)
    {
        switch (type)
        {
            case 1: return "nginx";
            case 2: return "ffmpeg";
            case 3: return "file";
            case 100: return "other";
            default: return "nginx";
        }
    }
}
