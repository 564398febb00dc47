/*
 * Imports VBA module source files into a VB project. TryImportModule reads a module's file under
 * baseDir and extracts its code body. If a component with the module's name already exists, it
 * replaces that component's code with the text normalised to CRLF line endings. Otherwise it hands
 * the file to TryImportWithScriptHost, which passes it, with any same-named .frm and .cls files
 * beside it, to a ScriptHost built on hostObject. CreateComponent adds a component whose numeric
 * kind comes from module.Type. Each method catches exceptions and reports failure as false or
 * null.
 */
using System;
using System.IO;

namespace soldador
{
    public partial class VbaModuleManager
    {
        /// <summary>
        /// 将模块代码写入当前工作簿中的同名模块
        /// </summary>
        /// <param name="project">目标 VBProject</param>
        /// <param name="module">模块条目</param>
        /// <param name="baseDir">模块文件根目录</param>
        /// <returns>是否成功</returns>
        private bool TryImportModule(dynamic project, ModuleInfo module, string baseDir)
        {
            try
            {
                string filePath = Path.Combine(baseDir, module.File);
                if (!File.Exists(filePath))
                {
                    return false;
                }

                string content = TextDecoder.ExtractCodeBody(FileReader.ReadTextDetectEncoding(filePath));

                // 尝试找到是否已有同名模块
                dynamic existing = null;
                // Item throws when no component has this name; swallowing that leaves existing
                // null, which selects the script-host import below.
                try { existing = project.VBComponents.Item(module.Name); } catch { }

                if (existing == null)
                {
                    // With nothing to overwrite, the file is imported as a new component through
                    // the script host.
                    return TryImportWithScriptHost(project, module, baseDir);
                }

                dynamic codeModule = existing.CodeModule;

                // 清空模块上的旧代码
                if (codeModule.CountOfLines > 0)
                {
                    // Clearing every line first means the inserted text replaces the old code
                    // instead of being added to it.
                    codeModule.DeleteLines(1, codeModule.CountOfLines);
                }

                if (!string.IsNullOrEmpty(content))
                {
                    codeModule.InsertLines(1, NormalizeSourceText(content));
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 通过脚本宿主导入模块文件（附带同目录下的 .frm/.cls 文件）
        /// </summary>
        private bool TryImportWithScriptHost(dynamic project, ModuleInfo module, string baseDir)
        {
            try
            {
                string filePath = Path.Combine(baseDir, module.File);
                string dir = Path.GetDirectoryName(filePath);
                string name = module.Name;
                string frmFile = Path.Combine(dir, name + ".frm");
                string clsFile = Path.Combine(dir, name + ".cls");

                if (!File.Exists(filePath)) return false;

                ScriptHost host = new ScriptHost(hostObject);

                // The form and class companions are passed only when they exist on disk, otherwise
                // null.
                return host.ImportModule(name, filePath, File.Exists(frmFile) ? frmFile : null, File.Exists(clsFile) ? clsFile : null, project);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 按模块类型在项目中新建组件
        /// </summary>
        /// <param name="project">目标VBProject</param>
        /// <param name="module">模块条目</param>
        /// <returns>新建的组件，失败时为 null</returns>
        private object CreateComponent(dynamic project, ModuleInfo module)
        {
            try
            {
                int componentType;
                // Module maps to 1, Class and Document share 2, Form maps to 3, and any other type
                // falls back to 1.
                switch (module.Type)
                {
                    case "Module":
                        componentType = 1;
                        break;
                    case "Class":
                    case "Document":
                        componentType = 2;
                        break;
                    case "Form":
                        componentType = 3;
                        break;
                    default:
                        componentType = 1;
                        break;
                }

                dynamic component = project.VBComponents.Add(componentType);

                // Document components keep the name they were added with; for the others a failed
                // rename is ignored, so the component is still returned.
                if (module.Type != "Document")
                {
                    try
                    {
                        component.Name = module.Name;
                    }
                    catch (Exception)
                    {
                    }
                }

                return component;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Drops a leading BOM and converts all line endings to CRLF, e.g. "a\rb\r\nc" becomes
        /// "a\nb\nc" and then "a\r\nb\r\nc".
        /// </summary>
        private string NormalizeSourceText(string content)
        {
            // Null or empty text is returned unchanged, which also keeps content[0] from being
            // read on an empty string.
            if (string.IsNullOrEmpty(content))
                return content;

            // 移除可能的BOM标记
            if (content[0] == '\uFEFF')
                content = content.Substring(1);

            // 统一处理换行符为CRLF（Windows标准）
            return content.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n");
        }
    }
}
