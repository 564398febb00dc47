/*
 * Writes received file content to disk under the backup root, records it in the shared cache and
 * notifies listeners and the sync server. WriteFile checks the sync gate and the path, creates
 * missing directories, writes UTF-8 without a BOM, then updates contentCache and timestamps under
 * syncLock. Sync start and end messages bracket the write only while the watcher is not enabled.
 * SendBatch pushes lists of changed and deleted paths to connected clients.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

internal sealed partial class ProjectWatcher
{
    private void WriteFile(dynamic data, string content, string cachedContent)
    {
        // When the check returns false, the completed handler runs and nothing is written.
        if (GetCanSyncCheck() != null && !GetCanSyncCheck().Invoke())
        {
            GetCompletedHandler()?.Invoke();
            return;
        }

        var relativePath = data.path;
        var absoluteFilePath = GetFullPath(data);
        if (string.IsNullOrEmpty(absoluteFilePath) || !IsUnderRoot(absoluteFilePath))
        {
            // An empty path or one outside the root is dropped before any handler is called.
            return;
        }

        var directory = Path.GetDirectoryName(absoluteFilePath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        Action<string, string> fileChanged = GetFileChangedHandler();
        if (fileChanged != null) fileChanged(relativePath, absoluteFilePath);

        string projectKey = ComputeProjectKey();
        var sendSyncMarkers = !enabled;
        var syncStarted = false;
        try
        {
            if (sendSyncMarkers && syncServer != null && syncServer.HasConnections() && !string.IsNullOrEmpty(projectKey))
            {
                syncServer.SendMessage(SyncMessage.CreateSyncStart(projectKey));
                syncStarted = true;
            }

            File.WriteAllText(absoluteFilePath, content, new UTF8Encoding(false));
            var changedAt = DateTime.Now;
            // The stored timestamp and the file's write time are set from the same changedAt
            // value, so the two match.
            File.SetLastWriteTime(absoluteFilePath, changedAt);

            lock (syncLock)
            {
                contentCache[relativePath] = cachedContent;
                timestamps[relativePath] = changedAt;
            }
        }
        finally
        {
            // The end message is sent only if the start message went out, even when the write
            // throws.
            if (syncStarted)
            {
                syncServer.SendMessage(SyncMessage.CreateSyncEnd(projectKey));
            }

            Action<string, string> statusChanged = GetStatusChangedHandler();
            if (statusChanged != null) statusChanged(relativePath, absoluteFilePath);
        }
    }

    private bool IsUnderRoot(string path)
    {
        if (string.IsNullOrEmpty(backupRoot))
        {
            return true;
        }

        // The trailing separator keeps a root of "C:\p" from matching "C:\p2\x".
        var root = Path.GetFullPath(backupRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var target = Path.GetFullPath(path);
        return target.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    private string ToRelativePath(string path)
    {
        if (string.IsNullOrEmpty(backupRoot) || !path.StartsWith(backupRoot))
        {
            return path;
        }

        // The separator after the root is trimmed, so "C:\p" (or "C:\p\") and "C:\p\a\b.bas" give
        // "a/b.bas", and the root itself gives "".
        return path.Substring(backupRoot.Length).TrimStart('\\', '/').Replace('\\', '/');
    }

    private void SendBatch(List<string> forChanged, List<string> forDeleted)
    {
        // With no server or no connections, the batch is not sent.
        if (syncServer == null || !syncServer.HasConnections())
        {
            return;
        }

        string projectKey = ComputeProjectKey();
        if (string.IsNullOrEmpty(projectKey))
        {
            return;
        }

        try
        {
            // Any exception from this send is caught and discarded.
            syncServer.SendSyncPayload(projectKey, forChanged, forDeleted);
        }
        catch (Exception)
        {
        }
    }
}
