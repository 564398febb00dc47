using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace soldador
{
    /// <summary>
    /// 负责把本地 .bas/.cls/.frm 文件导入到 VBE 工程中
    /// 以及把 VBE 工程中的组件导出到文件系统
    /// </summary>
    public partial class VbaModuleManager
    {
        /// <summary>
        /// 导入：按项目目录下 export_list.json 清单中的条目把组件导入到 VBProject 中
        /// </summary>
        /// <param name="vbProject">目标工程（通常是 ThisWorkbook.VBProject）</param>
        public bool ImportProject(dynamic vbProject)
        {
            if (vbProject == null)
                return false;

            // Any exception, including from reading or parsing export_list.json, ends the whole import
            // with false, so entries already imported stay in the project.
            try
            {
                // 项目本地路径
                string exportPath = GetExportPath(vbProject);
                if (!Directory.Exists(exportPath))
                    return false;

                // 读 export_list.json
                string manifestPath = Path.Combine(exportPath, "export_list.json");
                if (!File.Exists(manifestPath))
                    return false;

                string json = File.ReadAllText(manifestPath, Encoding.UTF8);
                ExportManifest manifest = JsonConvert.DeserializeObject<ExportManifest>(json);
                // A manifest that deserializes to null or has no module list is treated like a
                // missing one.
                if (manifest == null || manifest.Modules == null)
                    return false;

                int imported = 0;
                foreach (ModuleInfo entry in manifest.Modules.Values)
                {
                    if (TryImportModule(vbProject, entry, exportPath))
                        imported++;
                }

                // True only when at least one manifest entry imported; an empty module list or
                // every entry failing both give false, the same as a missing folder or manifest.
                return imported > 0;
            }
            catch (Exception)
            {
                // 吞掉异常并返回 false，让调用方决定如何处理
                return false;
            }
        }
    }
}
