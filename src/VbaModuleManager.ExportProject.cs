using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;

namespace soldador
{
    /// <summary>
    /// Dedicated manager for VBA module (VBE) export and persistence
    /// </summary>
    public partial class VbaModuleManager
    {
        /// <summary>
        /// Check if a VBA module with the specified name already exists
        /// </summary>
        public bool ModuleExists(dynamic vbProject, string moduleName)
        {
            if (vbProject == null) return false;
            
            try
            {
                // Any failure while walking the components, such as an inaccessible object model,
                // makes this report false rather than throw.
                foreach (dynamic component in vbProject.VBComponents)
                {
                    // The name match is case-sensitive, so a module differing only in letter case
                    // is not found.
                    if (component.Name == moduleName)
                        return true;
                }
            }
            catch (Exception)
            {
                // Ignore errors, return false
            }
            
            return false;
        }
        
        /// <summary>
        /// Check if a module with the specified name exists (using current project)
        /// </summary>
        public bool ModuleExists(string moduleName)
        {
            return ModuleExists(GetActiveProject(), moduleName);
        }
        
        /// <summary>
        /// Export the host VBA project to the specified directory
        /// </summary>
        public bool ExportProject(dynamic vbProject, string exportPath = null)
        {
            // A null project returns before the flag is set, so IsArchiving is left unchanged.
            if (vbProject == null) return false;
            
            try
            {
                // Mark that an export is in progress
                ProjectWatcher.IsArchiving = true;
                
                // Ensure VBA project object model access is trusted
                EnsureVbaProjectAccessTrust(vbProject);
                
                // Short pause before reading the host document
                Thread.Sleep(1000);
                
                // Get host document
                string hostDocument = GetHostDocument(vbProject);
                // The host document is compared as a string; a null or empty value is treated as
                // break mode and aborts the export through the catch below.
                if (string.IsNullOrEmpty(hostDocument)) {
                    throw new InvalidOperationException("Excel is in VBA break mode. Please exit break mode (click Continue button) and try again.");
                }
                
                // Determine export path
                if (string.IsNullOrEmpty(exportPath))
                {
                    // An empty string is treated like null and replaced by the project's default
                    // export path.
                    exportPath = GetExportPath(vbProject);
                }
                
                // Ensure export directory exists
                Directory.CreateDirectory(exportPath);
                
                // Remove existing files to avoid conflicts
                DeleteFileIfExists(Path.Combine(exportPath, "ThisWorkbook.cls"));
                // Sheet1.cls is cleared twice; the second call repeats this path and adds no
                // effect.
                DeleteFileIfExists(Path.Combine(exportPath, "Sheet1.cls"));
                DeleteFileIfExists(Path.Combine(exportPath, "ThisDocument.cls"));
                DeleteFileIfExists(Path.Combine(exportPath, "Sheet1.cls"));
                
                // Initialize export records
                var records = new ExportManifest
                {
                    HostFile = hostDocument,
                    HostType = GetHostType(vbProject),
                    ExportTime = DateTime.UtcNow,
                    LastExportSource = "VbaModuleManager.ExportVbaProject",
                    Modules = new Dictionary<string, ModuleInfo>()
                };
                
                Dictionary<string, string> documentNames = BuildExportContext(vbProject, hostDocument);
                
                // Export each VBA component
                foreach (dynamic component in vbProject.VBComponents)
                {
                    // Each component adds its entry to records, so the manifest written below
                    // lists only components exported before any failure.
                    ExportModule(component, exportPath, records, documentNames);
                }
                
                // Write export records
                string exportFile = Path.Combine(exportPath, "export_list.json");
                // The manifest is written only after every component succeeds; an exception skips
                // it, leaving exported files without an updated list.
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(records, Newtonsoft.Json.Formatting.Indented);
                // UTF8Encoding(false) writes the JSON without a byte order mark.
                File.WriteAllText(exportFile, json, new System.Text.UTF8Encoding(false));
                
                return true;
            }
            catch (Exception)
            {
                // Every failure, including the break-mode message above, collapses to false, so
                // callers cannot see the reason.
                return false;
            }
            finally
            {
                // Always reset the export flag
                ProjectWatcher.IsArchiving = false;
            }
        }
    }
}
