/*
 * Imports VBA modules from a folder into a VBA project, driven by the export_list.json manifest in
 * that folder. The shorter overloads take the project from GetActiveProject and hand off to the
 * three-argument version. That version checks its inputs, reads the manifest, and tries each
 * listed module with TryImportModule. It then passes the folder to ImportUnexportedComponents and
 * saves the manifest when that step imported anything. Success means at least one component was
 * imported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace soldador
{
    /// <summary>
    /// VBA模块管理器，专门处理VBA模块的导入导出
    /// </summary>
    public partial class VbaModuleManager
    {
        /// <summary>
        /// 从当前活动工作簿导入VBA模块
        /// </summary>
        /// <returns>是否成功</returns>
        public bool ImportProject()
        {
            return this.ImportProject(this.GetActiveProject());
        }
        
        /// <summary>
        /// 从指定路径导入VBA模块到当前活动工作簿
        /// </summary>
        /// <param name="importPath">导入路径</param>
        /// <returns>是否成功</returns>
        public bool ImportProject(string importPath)
        {
            return this.ImportProject(this.GetActiveProject(), importPath);
        }
        
        /// <summary>
        /// 按导出清单将目录中的模块导入到VBA项目
        /// </summary>
        /// <param name="vbProject">VBA项目对象</param>
        /// <param name="importPath">导入目录路径</param>
        /// <returns>导入结果</returns>
        public bool ImportProject(dynamic vbProject, string importPath)
        {
            if (vbProject == null)
            {
                return false;
            }
            // A null, empty or missing folder returns false before the manifest is touched.
            if (string.IsNullOrEmpty(importPath) || !Directory.Exists(importPath))
            {
                return false;
            }
            try
            {
                // The manifest is required, so a folder without export_list.json imports nothing,
                // even if it holds module files.
                string manifestPath = Path.Combine(importPath, "export_list.json");
                if (!File.Exists(manifestPath))
                {
                    return false;
                }
                // The manifest is read as UTF-8, and one that deserializes to null or lacks
                // Modules returns false.
                ExportManifest manifest = JsonConvert.DeserializeObject<ExportManifest>(File.ReadAllText(manifestPath, Encoding.UTF8));
                if (manifest == null || manifest.Modules == null)
                {
                    return false;
                }
                int importedCount = 0;
                // Case-insensitive comparison treats normalized names that differ only in case as
                // one entry.
                HashSet<string> importedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ModuleInfo item in manifest.Modules.Values)
                {
                    if (this.TryImportModule(vbProject, item, importPath))
                    {
                        importedCount++;
                        // A module that imports but has no File still adds to the count but is not
                        // recorded in the set.
                        if (!string.IsNullOrEmpty(item?.File))
                        {
                            importedFiles.Add(NormalizeModulePath(item.File));
                        }
                    }
                }
                int extraCount = this.ImportUnexportedComponents(vbProject, importPath, manifest, importedFiles);
                if (extraCount > 0)
                {
                    this.SaveManifest(manifestPath, manifest);
                }
                // If two of three listed modules succeed and one extra component is imported, the
                // total is 3 and the result is true.
                importedCount += extraCount;

                // 返回导入组件数量（成功条件：>0）
                return importedCount > 0;
            }
            catch (Exception)
            {
                // Any exception, including malformed JSON, gives false, and this code does not
                // undo imports made before it.
                return false;
            }
        }
    }
}
