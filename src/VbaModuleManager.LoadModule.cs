/*
 * Loads one VBA module's source into an Office document's VB project, reporting failure as false
 * instead of throwing. One module type goes to ImportDocumentModule; every other type reads the
 * module's file from the folder, finds or creates the named component, then replaces all of its
 * code with the normalized file text.
 */
using System;
using System.IO;

namespace soldador
{
    /// <summary>
    /// VBA模块管理器
    /// </summary>
    public partial class VbaModuleManager
    {
        /// <summary>
        /// 导入VBA模块到文档
        /// </summary>
        /// <param name="doc">目标Office文档</param>
        /// <param name="folderPath">VBA源码文件夹路径</param>
        /// <param name="module">VBA模块信息</param>
        /// <returns>是否成功</returns>
        private bool TryLoadModule(dynamic doc, string folderPath, ModuleInfo module)
        {
            try
            {
                // Modules whose Type equals this decoded string take a separate import path, and
                // no file is read here.
                if (module.Type == StringDecoder.Decode(720585462))
                {
                    return ImportDocumentModule(doc, module, folderPath);
                }
                else
                {
                    string filePath = Path.Combine(folderPath, module.File);
                    if (!File.Exists(filePath))
                        return false;

                    string fileText = FileReader.ReadTextDetectEncoding(filePath);
                    dynamic component = null;
                    try
                    {
                        // Item throws when no component has this name, so the catch creates one
                        // with AddVBAFromFile.
                        component = doc.VBProject.VBComponents.Item(module.Name);
                    }
                    catch
                    {
                        component = AddVBAFromFile(doc, module);
                    }
                    if (component == null)
                    {
                        return false;
                    }
                    var codeModule = component.CodeModule;
                    if (codeModule.CountOfLines > 0)
                    {
                        codeModule.DeleteLines(1, codeModule.CountOfLines);
                    }
                    // An empty file leaves the module empty and still returns true.
                    if (!string.IsNullOrEmpty(fileText))
                    {
                        codeModule.InsertLines(1, NormalizeSourceText(fileText));
                    }

                    return true;
                }
            }
            catch (Exception)
            {
                // Any exception from the file or the COM calls, such as a VB project that cannot
                // be reached, ends as false.
                return false;
            }
        }
    }
}
