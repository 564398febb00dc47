/*
 * Deletes or renames a VBA component in a project, and reports each outcome through a
 * VbaOperationResult rather than throwing: Success is set along with either Message or Error. The
 * overloads that take only names fetch the project through GetActiveProject and forward to the
 * versions that take a project. Those versions walk VBComponents and act on the first component
 * whose Name equals the given name. Rename validates the new name and checks for a clash before it
 * changes anything.
 */
using System;

namespace soldador
{
    /// <summary>
    /// VBA模块管理器 - 提供模块删除、重命名等操作
    /// </summary>
    public partial class VbaModuleManager
    {
        /// <summary>
        /// 删除模块
        /// </summary>
        public VbaOperationResult DeleteModule(dynamic vbProject, string moduleName)
        {
            // ModuleName is set up front so that every return path, failures included, names the
            // module that was asked for.
            var result = new VbaOperationResult { ModuleName = moduleName };

            if (vbProject == null)
            {
                result.Success = false;
                result.Error = "项目未找到";
                return result;
            }

            try
            {
                foreach (dynamic component in vbProject.VBComponents)
                {
                    if (component.Name == moduleName)
                    {
                        // The method returns right after Remove, so the loop never goes on over
                        // the collection after it has changed.
                        vbProject.VBComponents.Remove(component);
                        result.Success = true;
                        result.Message = $"模块 '{moduleName}' 已删除";
                        return result;
                    }
                }

                result.Success = false;
                result.Error = "未找到指定模块";
            }
            catch (Exception ex)
            {
                // Any exception from the dynamic calls ends up as the result's Error instead of
                // reaching the caller.
                result.Success = false;
                result.Error = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// 删除模块（自动获取VBProject）
        /// </summary>
        public VbaOperationResult DeleteModule(string moduleName)
        {
            // If GetActiveProject yields null, the caller gets the project-not-found failure from
            // the overload above.
            return DeleteModule(GetActiveProject(), moduleName);
        }

        /// <summary>
        /// 重命名模块
        /// </summary>
        public VbaOperationResult RenameModule(dynamic vbProject, string oldName, string newName)
        {
            // Unlike delete, the result carries the new name, even when the rename fails.
            var result = new VbaOperationResult { ModuleName = newName };

            if (vbProject == null)
            {
                result.Success = false;
                result.Error = "项目未找到";
                return result;
            }

            // 验证新名称
            LaunchOptions validation = ValidateModuleName(newName);
            // An invalid name fails before the project is touched: Error joins the message and the
            // suggestion, while Message holds the suggestion alone.
            if (!validation.IsValid())
            {
                result.Success = false;
                result.Error = "名称不合法: " + validation.GetMessage() + " - " + validation.GetSuggestion();
                result.Message = validation.GetSuggestion();
                return result;
            }

            try
            {
                // 检查新名称是否已存在
                if (ModuleExists(vbProject, newName))
                {
                    // The clash check runs before the search, so a taken name leaves every module
                    // unchanged, even when oldName does not exist.
                    result.Success = false;
                    result.Error = "模块名称已存在";
                    return result;
                }

                // 查找并重命名
                foreach (dynamic component in vbProject.VBComponents)
                {
                    if (component.Name == oldName)
                    {
                        // The rename is done by assigning the component's Name property, and only
                        // the first match is changed.
                        component.Name = newName;
                        result.Success = true;
                        result.Message = $"模块已从 '{oldName}' 重命名为 '{newName}'";
                        return result;
                    }
                }

                // This is reached only when no component is named oldName.
                result.Success = false;
                result.Error = "未找到指定模块";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Error = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// 重命名模块（自动获取VBProject）
        /// </summary>
        public VbaOperationResult RenameModule(string oldName, string newName)
        {
            return RenameModule(GetActiveProject(), oldName, newName);
        }
    }
}
