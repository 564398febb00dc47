/*
 * Reads VBA modules through late-bound COM objects: one overload lists every component of a
 * project with its name, mapped type and line count, and another returns one named component's
 * code. The parameterless overloads pass GetActiveProject's result to the project overloads.
 * Exceptions are swallowed, so callers get partial lists or null rather than errors.
 */
using System;
using System.Collections.Generic;

namespace soldador
{
    /// <summary>
    /// VBA 模块管理器
    /// </summary>
    public partial class VbaModuleManager
    {
        /// <summary>
        /// 获取当前工作簿的所有模块
        /// </summary>
        /// <returns>模块列表</returns>
        public List<VbaModule> GetAllModules(dynamic vbProject)
        {
            var modules = new List<VbaModule>();

            // A null project gives an empty list, never null.
            if (vbProject == null) return modules;

            try
            {
                foreach (dynamic component in vbProject.VBComponents)
                {
                    modules.Add(new VbaModule
                    {
                        Name = component.Name,
                        Type = ModuleTypeFromCode(component.Type),
                        CodeLines = (int)component.CodeModule.CountOfLines
                    });
                }
            }
            catch (Exception)
            {
            }

            // If a component throws partway through, the modules read before it are still
            // returned.
            return modules;
        }

        /// <summary>
        /// 获取当前活动项目的所有模块
        /// </summary>
        public List<VbaModule> GetAllModules()
        {
            return GetAllModules(GetActiveProject());
        }

        /// <summary>
        /// 获取模块代码
        /// </summary>
        /// <param name="vbProject">VB项目对象</param>
        /// <param name="moduleName">模块名称</param>
        /// <returns>模块代码</returns>
        public string GetModuleCode(dynamic vbProject, string moduleName)
        {
            if (vbProject == null) return null;

            try
            {
                foreach (dynamic component in vbProject.VBComponents)
                {
                    // The comparison is case-sensitive string equality, and the first matching
                    // component wins.
                    if (component.Name == moduleName)
                    {
                        return GetComponentCode(component);
                    }
                }
            }
            catch (Exception)
            {
            }

            // This is reached when no component matches or when an exception was caught.
            return null;
        }

        /// <summary>
        /// 获取当前活动项目中的模块代码
        /// </summary>
        public string GetModuleCode(string moduleName)
        {
            return GetModuleCode(GetActiveProject(), moduleName);
        }
    }
}
