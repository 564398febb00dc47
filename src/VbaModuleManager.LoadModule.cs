using System;
using Microsoft.Vbe.Interop;
using System.Windows.Forms;
using System.IO;
using soldador;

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
        /// <param name="m">VBA模块信息</param>
        /// <returns>是否成功</returns>
        private bool TryLoadModule(dynamic doc, string folderPath, ModuleInfo m)
        {
            // Every failure, including COM errors from the macro project, ends in the catch below
            // and returns false, so callers see only success or failure.
            try
            {
                if (m.Type == StringDecoder.Decode(720585462))
                {
                    return ImportDocumentModule(doc, m, folderPath);
                }
                else
                {
                    string filePath = Path.Combine(folderPath, m.File);
                    if (!File.Exists(filePath))
                        return false;

                    string p = FileReader.ReadTextDetectEncoding(filePath);
                    dynamic wbitem = null;
                    try
                    {
                        // Looking up a missing component throws instead of returning null, so the
                        // catch treats any lookup failure as "create it from the file".
                        wbitem = doc.VBProject.VBComponents.Item(m.Name);
                    }
                    catch
                    {
                        wbitem = AddVBAFromFile(doc, m);
                    }
                    if (wbitem == null)
                    {
                        return false;
                    }
                    var wbCodeMod = wbitem.CodeModule;
                    // DeleteLines fails on an empty module, so it runs only when there are lines
                    // to remove.
                    if (wbCodeMod.CountOfLines > 0)
                    {
                        wbCodeMod.DeleteLines(1, wbCodeMod.CountOfLines);
                    }
                    // An empty or unreadable file leaves the module cleared but still counts as
                    // success.
                    if (!string.IsNullOrEmpty(p))
                    {
                        wbCodeMod.InsertLines(1, NormalizeSourceText(p));
                    }

                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
