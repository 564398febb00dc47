/*
 * Copies each component's code from a host project to its existing file on disk whenever the
 * normalized texts differ. TrySyncModules finds the project through a VbaModuleManager it creates
 * on first use, then checks components one by one and reports whether any file was written.
 */
using System;
using System.IO;
using System.Text;
using soldador;

internal sealed partial class ProjectWatcher
{
    public bool TrySyncModules()
    {
        checked
        {
            bool result;
            // Without a project path or host object there is nothing to look up, so the call
            // returns false at once.
            if (string.IsNullOrEmpty(this.projectPath) || this.hostObject == null)
            {
                result = false;
            }
            else
            {
                try
                {
                    if (this.moduleManager == null)
                    {
                        this.moduleManager = new VbaModuleManager(this.hostObject);
                    }
                    dynamic project = this.moduleManager.FindProjectByPath(this.projectPath);
                    if (project == null)
                    {
                        result = false;
                    }
                    else
                    {
                        bool written = false;
                        foreach (dynamic component in project.VBComponents)
                        {
                            try
                            {
                                string componentName = (string)component.Name;
                                dynamic code = this.GetComponentCode(component);
                                dynamic normalizedCode = this.NormalizeCode(code);
                                dynamic filePath = this.GetComponentFilePath(component);
                                if (string.IsNullOrEmpty(filePath))
                                {
                                    continue;
                                }
                                // Only files that already exist are updated; a component whose
                                // file is missing is skipped, not created.
                                if (File.Exists(filePath))
                                {
                                    dynamic fileText = File.ReadAllText(filePath, new UTF8Encoding(false));
                                    dynamic normalizedFileText = this.NormalizeCode(fileText);
                                    // Comparing normalized forms keeps differences that
                                    // NormalizeCode removes from causing a write, yet the raw
                                    // component code is what gets saved.
                                    if (normalizedFileText != normalizedCode)
                                    {
                                        File.WriteAllText(filePath, code, new UTF8Encoding(false));
                                        written = true;
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                        // True if at least one file was rewritten; the inner catch skips failing
                        // components, so a partial run can still return true.
                        result = written;
                    }
                }
                catch (Exception)
                {
                    result = false;
                }
            }
            return result;
        }
    }
}
