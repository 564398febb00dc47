/*
 * Tells connected sync clients which module is now selected, skipping repeats and changes within
 * 300 ms of the last accepted one, and sends the module kind and cursor line.
 */
using System;
using soldador;

internal sealed partial class ProjectWatcher
{
    private void SendModuleSelection(dynamic project)
    {
        try
        {
            dynamic change = this.ReadSelection(project);
            if (change == null)
            {
                return;
            }
            dynamic moduleName = change.ModuleName;
            if (this.selectedModuleName == moduleName)
            {
                return;
            }
            // The window counts from the last accepted change. With changes 100 ms and 350 ms
            // after an accept, the first is dropped and the second is sent.
            if ((DateTime.Now - this.lastChangeTime).TotalMilliseconds < 300.0)
            {
                return;
            }
            // Name and time are recorded before sending. If there is no key or connection, this
            // module is never resent.
            this.selectedModuleName = moduleName;
            this.lastChangeTime = DateTime.Now;
            var vbaModuleType = this.ToModuleType((int)change.ComponentType);
            dynamic cursorLine = this.ReadCursorLine(change);
            var projectKey = this.ComputeProjectKey();
            if (!string.IsNullOrEmpty(projectKey) && this.syncServer != null && this.syncServer.HasConnections())
            {
                this.syncServer.SendMessage(SyncMessage.CreateModuleSelect(projectKey, moduleName, vbaModuleType, null, cursorLine));
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Numbers other than 1, 2, 3 and 100 give null, and that null goes into the message.
    /// </summary>
    private VbaModuleType? ToModuleType(int componentType)
    {
        switch (componentType)
        {
            case 1:
                return VbaModuleType.StandardModule;
            case 2:
                return VbaModuleType.ClassModule;
            case 3:
                return VbaModuleType.UserForm;
            case 100:
                return VbaModuleType.Document;
            default:
                return null;
        }
    }
}
