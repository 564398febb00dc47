using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace soldador
{
    public partial class McpServer
    {
        private sealed partial class VbaRunContext
        {
            /// <summary>
            /// Adds ModuleCode to the workbook's project as a standard module named ModuleName,
            /// runs its procedure ProcedureName (when blank, the first procedure of the code) through
            /// the application's Run, and removes the module again. Result holds the macro and what
            /// it returned; a failure is kept in Error.
            /// </summary>
            public void Run()
            {
                dynamic components = null;
                dynamic component = null;
                try
                {
                    components = Project.Source.VBProject.VBComponents;
                    component = components.Add(1);
                    component.Name = ModuleName;
                    component.CodeModule.InsertLines(1, ModuleCode);
                    string procedure = string.IsNullOrWhiteSpace(ProcedureName)
                        ? Regex.Match(ModuleCode, @"^\s*(?:(?:Public|Private)\s+)?(?:Sub|Function)\s+(\w+)", RegexOptions.Multiline | RegexOptions.IgnoreCase).Groups[1].Value
                        : ProcedureName.Trim();
                    string macro = "'" + GetDynamicMember(Project.Source, StringDecoder.zc(720587885)) + "'!" + ModuleName + "." + procedure;
                    object value = InvokeDynamicMember(Project.Instance, StringDecoder.zc(720598573), macro);
                    Result = new Dictionary<string, object>
                    {
                        [StringDecoder.zc(720600887)] = true,
                        [StringDecoder.zc(720597474)] = ModuleName,
                        [StringDecoder.zc(720598816)] = macro,
                        [StringDecoder.zc(720590695)] = value
                    };
                }
                catch (Exception ex)
                {
                    Error = ex;
                }
                finally
                {
                    try
                    {
                        if (component != null)
                        {
                            components.Remove(component);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
