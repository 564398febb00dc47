using System;
using soldador;

internal sealed partial class ProjectWatcher
{
    private void TrySync(dynamic state)
    {
        try
        {
            dynamic change = this.ParseChange(state);
            if (change == null)
            {
                return;
            }
            dynamic fileName = change.FileName;
            // Only a switch to a different module gets past here, so edits within the same module
            // never trigger a send.
            if (this.cachedSource == fileName)
            {
                return;
            }
            var timeSpan = DateTime.Now - this.lastChangeTime;
            var elapsedMilliseconds = timeSpan.TotalMilliseconds;
            // Throttle: at most one sync per 300 ms. A switch inside that window is dropped, not
            // queued.
            if (elapsedMilliseconds < 300.0)
            {
                return;
            }
            // Cache and timestamp are set before reading lines, so a failed read is not retried
            // until the user switches module again.
            this.cachedSource = fileName;
            this.lastChangeTime = DateTime.Now;
            var vbaModuleType = this.ToModuleType((int)change.FileType);
            dynamic lines = this.ReadLines(change);
            var projectKey = this.ComputeProjectKey();
            var canSend = !string.IsNullOrEmpty(projectKey) && this.configStore != null && this.configStore.HasConnections();
            if (canSend)
            {
                dynamic message = SyncMessage.CreateModuleSelect(projectKey, fileName, vbaModuleType, null, lines);
                this.configStore.SendMessage(message);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The numbers follow the VBE component types; any other kind maps to null and is still sent.
    /// </summary>
    private VbaModuleType? ToModuleType(int fileType)
    {
        switch (fileType)
        {
            case 1:
                return new VbaModuleType?(VbaModuleType.StandardModule);
            case 2:
                return new VbaModuleType?(VbaModuleType.ClassModule);
            case 3:
                return new VbaModuleType?(VbaModuleType.UserForm);
            case 100:
                return new VbaModuleType?(VbaModuleType.Document);
            default:
                return default(VbaModuleType?);
        }
    }
}
