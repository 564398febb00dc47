/*
 * Answers project-level questions about the VBA host. Word detection and the workbook-to-project
 * mapping are passed to scriptContext, with fallbacks when it is null. GetActiveProject reads the
 * host's VBProjects directly, and GetExportPath derives an export path from a project's file path
 * through PathResolver.
 */
using System;
using System.Collections.Generic;


namespace soldador
{
    public partial class VbaModuleManager
    {
        // 判断是否为 Word 项目
        public bool IsWordProject(dynamic vbProject)
        {
            return scriptContext?.IsWordProject(vbProject) ?? false;
        }

        // 获取工作簿到项目的映射
        public Dictionary<string, object> GetWorkbookToProjectMapping()
        {
            // A null scriptContext gives a new empty dictionary, so callers never receive null.
            return scriptContext?.GetWorkbookToProjectMapping() ?? new Dictionary<string, object>();
        }

        public object GetActiveProject()
        {
            try
            {
                // 获取项目集合
                var vbProjects = hostObject?.VBProjects;
                if (vbProjects == null || vbProjects.Count == 0)
                {
                    return null;
                }

                // 仅当只有一个项目时返回该项目
                if (vbProjects.Count == 1)
                {
                    // VBProjects.Item is 1-based, so index 1 is the only project.
                    return vbProjects.Item(1);
                }

                // With several projects, null is returned instead of picking one.
                return null;
            } 
            catch (Exception e)
            {
                // Any exception while reading the projects also yields null.
                return null;
            }
        }

        public string GetExportPath(dynamic project)
        {
            if (project == null) return null;
            var filePath = GetProjectFilePath(project);
            // A null or empty file path stops here, before PathResolver is called.
            if (string.IsNullOrEmpty(filePath)) return null;
            return PathResolver.GetExportPath(filePath);
        }
    }
}
