/*
 * Checks the project's active VBA component for code changes and exports it when it has changed.
 * It finds the project, then the component, then the code module, and stops quietly at the first
 * one that is missing; any exception is also swallowed. Under syncLock it compares the code with
 * the cached copy; forms are exported and cached here, while other components go to ExportModule.
 */
using System;
using Microsoft.Vbe.Interop;
using soldador;

/// <summary>
/// 项目监视：刷新项目，检测模块代码变化并导出
/// </summary>
internal sealed partial class ProjectWatcher
{
    // 刷新当前项目，代码有变化时导出模块或窗体
    public void RefreshProject()
    {
        if (string.IsNullOrEmpty(projectPath) || hostObject == null)
        {
            return;
        }

        try
        {
            // The manager is built from hostObject on the first refresh and reused after that.
            if (moduleManager == null)
            {
                moduleManager = new VbaModuleManager(hostObject);
            }

            dynamic project = moduleManager.FindProjectByPath(projectPath);
            if (project == null)
            {
                return;
            }

            dynamic component = GetActiveComponent(project);
            if (component == null)
            {
                return;
            }

            string moduleKey = (string)component.Name;

            dynamic codeModule = GetCodeModule(component);
            if (codeModule == null)
            {
                return;
            }

            dynamic code = ReadModuleCode(codeModule);

            // 增量更新检测
            bool changed = false;
            lock (syncLock)
            {
                // A pending entry in cacheEntries is used up once and forces an export, even when
                // the code text is the same.
                if (cacheEntries.ContainsKey(moduleKey))
                {
                    cacheEntries.Remove(moduleKey);
                    changed = true;
                }

                if (contentCache.ContainsKey(moduleKey))
                {
                    if (contentCache[moduleKey] != code)
                    {
                        changed = true;
                    }
                }
                else
                {
                    // A module that was never cached counts as changed, so the first time it is
                    // seen it is exported.
                    changed = true;
                }
            }

            if (changed)
            {
                if ((int)component.Type == (int)vbext_ComponentType.vbext_ct_MSForm)
                {
                    ExportFormComponent(component);
                    lock (syncLock)
                    {
                        contentCache[moduleKey] = code;
                        timestamps[moduleKey] = DateTime.Now;
                    }
                }
                else
                {
                    // Component types that ToModuleType does not map fall back to StandardModule.
                    ExportModule(moduleKey, ToModuleType((int)component.Type) ?? VbaModuleType.StandardModule);
                }
            }
        }
        catch (Exception)
        {
        }
    }
}
