/*
 * Replaces a VBA module's whole source through late-bound COM calls on its code module, and
 * converts between integer component-type codes, the VbaModuleType enum and display names.
 * Replacement first saves the editor pane's selection and scroll position, then rewrites every
 * line, then restores that view clamped to the new length. For the four known kinds, the
 * code-to-enum and enum-to-code mappings are inverses.
 */
using System;

namespace soldador
{
    /// <summary>
    /// VBA模块管理工具
    /// </summary>
    public partial class VbaModuleManager
    {
        private bool TryReplaceModuleCode(object module, string code)
        {
            try
            {
                dynamic codeModule = ((dynamic)module).CodeModule;
                int startLine = 1;
                int startColumn = 1;
                int endLine = 1;
                int endColumn = 1;
                int topLine = 1;
                bool hasPane = false;
                dynamic codePane = null;

                // Reading the pane is optional. A module with no pane, or whose pane calls throw,
                // is still rewritten, just without restoring the view.
                try
                {
                    codePane = codeModule.CodePane;
                    if (codePane != null)
                    {
                        codePane.GetSelection(out startLine, out startColumn, out endLine, out endColumn);
                        topLine = (int)codePane.TopLine;
                        hasPane = true;
                    }
                }
                catch
                {
                }

                // Deleting before inserting makes the module hold exactly the new text, instead of
                // the new text followed by the old.
                if (codeModule.CountOfLines > 0)
                {
                    codeModule.DeleteLines(1, codeModule.CountOfLines);
                }
                // Null or empty code leaves the module empty, and that still counts as success.
                if (!string.IsNullOrEmpty(code))
                {
                    codeModule.InsertLines(1, code);
                }
                if (hasPane && codePane != null)
                {
                    // A failure while restoring the view is swallowed, so the method still returns
                    // true once the text has been replaced.
                    try
                    {
                        int lineCount = (int)codeModule.CountOfLines;
                        if (lineCount > 0)
                        {
                            codePane.SetSelection(Math.Min(startLine, lineCount), startColumn, Math.Min(endLine, lineCount), endColumn);
                            codePane.TopLine = Math.Min(topLine, Math.Max(1, lineCount));
                        }
                    }
                    catch
                    {
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private VbaModuleType ModuleTypeFromCode(int type)
        {
            switch (type)
            {
                case 1:
                    return VbaModuleType.StandardModule;
                case 2:
                    return VbaModuleType.ClassModule;
                case 3:
                    return VbaModuleType.UserForm;
                case 100:
                    return VbaModuleType.Document;
                // Unrecognized codes fall back to StandardModule instead of throwing, so a round
                // trip from code to enum and back turns any unknown code into 1.
                default:
                    return VbaModuleType.StandardModule;
            }
        }

        private int ModuleTypeToCode(VbaModuleType type)
        {
            switch (type)
            {
                case VbaModuleType.StandardModule:
                    return 1;
                case VbaModuleType.ClassModule:
                    return 2;
                case VbaModuleType.UserForm:
                    return 3;
                case VbaModuleType.Document:
                    return 100;
                // Unrecognized enum values fall back to 1 here as well.
                default:
                    return 1;
            }
        }

        /// <summary>
        /// The kind names the manifest records and CreateComponent reads back; unknown codes give a
        /// readable placeholder name instead of throwing.
        /// </summary>
        private string GetModuleTypeName(int type)
        {
            switch (type)
            {
                case 1:
                    return "Module";
                case 2:
                    return "Class";
                case 3:
                    return "Form";
                case 100:
                    return "Document";
                default:
                    return "未知类型";
            }
        }
    }
}
