/*
 * Exports one named component of a VBA project, found through the host object, to a backup folder
 * chosen by the component's type. Forms go through ComTypeDocumentationExporter; other components
 * are written as source text to the path from GetComponentFilePath. The archiving flags stay
 * raised until the finally block lowers them. A missing root, name, project, component or folder,
 * or any exception, gives false.
 */
using System;
using System.IO;
using System.Text;
using soldador;

internal sealed partial class ProjectWatcher
{
    public bool ExportModule(string moduleName, VbaModuleType moduleType, string projectPathOverride = null)
    {
        // Without a backup root there is nowhere to write, so no project lookup is done.
        if (string.IsNullOrEmpty(this.backupRoot))
        {
            return false;
        }
        if (string.IsNullOrEmpty(moduleName))
        {
            return false;
        }
        // A non-null override replaces the watcher's own project path for this call only.
        string targetProjectPath = projectPathOverride ?? this.projectPath;
        // The earlier value is kept so the finally block clears archiveInProgress only if this
        // call set it, and an enclosing export keeps it raised.
        var wasArchiving = this.archiveInProgress;
        this.archiveInProgress = true;
        IsArchiving = true;
        try
        {
            if (string.IsNullOrEmpty(targetProjectPath))
            {
                return false;
            }
            dynamic project = new VbaModuleManager(this.hostObject).FindProjectByPath(targetProjectPath);
            if (project == null)
            {
                return false;
            }
            dynamic component = null;
            foreach (dynamic com in project.VBComponents)
            {
                // Matching stops at the first component whose Name equals the name exactly.
                if (com.Name == moduleName)
                {
                    component = com;
                    break;
                }
            }
            if (component == null)
            {
                return false;
            }
            string folder = null;
            // Any type other than 1, 2, 3 or 100 leaves folder null, so the check below returns
            // false.
            int componentType = (int)component.Type;
            switch (componentType)
            {
                case 1:
                    folder = Path.Combine(this.backupRoot, "modules");
                    break;
                case 2:
                    folder = Path.Combine(this.backupRoot, "classes");
                    break;
                case 3:
                    folder = Path.Combine(this.backupRoot, "forms");
                    break;
                case 100:
                    folder = Path.Combine(this.backupRoot, "documents");
                    break;
            }
            if (string.IsNullOrEmpty(folder))
            {
                return false;
            }
            // The form's own files are removed from the forms folder first so files from an earlier
            // export do not linger; other forms are left in place.
            if (componentType == 3)
            {
                if (Directory.Exists(folder))
                {
                    foreach (string file in Directory.GetFiles(folder, moduleName + ".*"))
                    {
                        File.Delete(file);
                    }
                }
                Directory.CreateDirectory(folder);
                ComTypeDocumentationExporter.ExportForm(component, folder, false);
            }
            else
            {
                // An empty path aborts before any directory is created.
                string filePath = this.GetComponentFilePath(component);
                if (string.IsNullOrEmpty(filePath))
                {
                    return false;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                dynamic codeModule = component.CodeModule;
                // Lines is 1-based, so reading from line 1 for CountOfLines lines takes the whole
                // module; an empty module writes an empty file.
                dynamic code = codeModule.CountOfLines > 0 ? codeModule.Lines[1, codeModule.CountOfLines] : string.Empty;
                // UTF8Encoding(false) writes the text without a byte order mark.
                File.WriteAllText(filePath, code, new UTF8Encoding(false));
            }
            return true;
        }
        catch (Exception)
        {
            // Errors from COM calls or file access become false, after the finally block has run.
            return false;
        }
        finally
        {
            // IsArchiving is lowered on every exit, including the early returns inside the try
            // block.
            IsArchiving = false;
            if (!wasArchiving)
            {
                this.archiveInProgress = false;
            }
        }
    }
}
