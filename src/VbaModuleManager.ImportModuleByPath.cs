/*
 * Imports one VBA module file into a project, using the export manifest beside the exported files
 * when there is one. The module name comes from the file path relative to the export directory.
 * The file is then imported directly if there is no manifest, imported through a matching manifest
 * entry, or imported as new with the manifest saved afterwards. Every failure, including
 * exceptions, returns false.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace soldador
{
    /// <summary>
    /// VBA模块管理器
    /// </summary>
    public partial class VbaModuleManager
    {
        /// <summary>
        /// 通过文件路径导入VBA模块
        /// </summary>
        /// <param name="vbProject">VBA项目对象</param>
        /// <param name="filePath">文件路径</param>
        /// <returns>是否成功导入</returns>
        public bool ImportModuleByPath(dynamic vbProject, string filePath)
        {
            // A null project returns false before any file access.
            if (vbProject == null) return false;

            try
            {
                string exportDirectory = GetExportPath(vbProject);
                string moduleName = GetModuleName(exportDirectory, filePath);
                if (string.IsNullOrEmpty(moduleName)) return false;
                moduleName = SanitizeModuleName(moduleName);

                string manifestPath = Path.Combine(exportDirectory, "export_list.json");
                if (!File.Exists(manifestPath))
                {
                    // With no manifest, the file is imported directly, with null passed in place
                    // of a manifest.
                    return ImportModuleFile(vbProject, exportDirectory, filePath, moduleName, null);
                }

                string json = File.ReadAllText(manifestPath, Encoding.UTF8);
                ExportManifest manifest = JsonConvert.DeserializeObject<ExportManifest>(json);
                // A manifest that is unreadable or has no module map counts as failure; it does
                // not fall back to a direct import.
                if (manifest == null || manifest.Modules == null) return false;

                foreach (ModuleInfo entry in manifest.Modules.Values)
                {
                    string entryName = ResolveEntryName(entry.File);
                    // An entry matches on its name, ignoring case, or when the path ends with that
                    // name with dots turned into underscores. The first match decides the result.
                    if (string.Equals(entryName, moduleName, StringComparison.OrdinalIgnoreCase) ||
                        filePath.EndsWith(entryName.Replace(".", "_"), StringComparison.OrdinalIgnoreCase))
                    {
                        return TryImportModule(vbProject, entry, exportDirectory);
                    }
                }

                // If no entry matched, the manifest is saved only when this import succeeds.
                bool imported = ImportModuleFile(vbProject, exportDirectory, filePath, moduleName, manifest);
                if (imported)
                {
                    SaveManifest(manifestPath, manifest);
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                // Any exception is reported as false.
                return false;
            }
        }
    }
}
