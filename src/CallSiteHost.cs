/*
 * Finds an open Office application that holds a given workbook and returns a host context for it,
 * or null. It normalizes the path once, then tries the active application through FindWorkbook and
 * CreateHostContext. If that throws or finds nothing, it walks the running-object entries and
 * scans each application's Workbooks collection. Failures inside these loops are swallowed, so one
 * unreadable instance or workbook does not stop the search.
 */
using System;

internal sealed partial class CallSiteHost
{
    /// <summary>
    /// 根据工作簿路径查找打开该工作簿的Office实例
    /// </summary>
    /// <param name="workbookPath">工作簿路径</param>
    /// <returns>找到的实例信息，未找到则返回null</returns>
    internal static HostContext FindHostContext(string workbookPath)
    {
        // Null, empty or whitespace-only paths return null before any Office object is touched.
        if (string.IsNullOrWhiteSpace(workbookPath))
        {
            return null;
        }

        // Normalized once so the active-instance lookup and every later comparison use the same
        // form.
        string normalizedPath = PathResolver.NormalizePath(workbookPath);

        // 优先在当前活动实例中查找
        try
        {
            // Any exception in this block, including one from CreateHostContext, falls through to
            // the full scan below.
            dynamic application = GetActiveOfficeObject();
            if (application != null)
            {
                string caption = null;
                dynamic workbook = FindWorkbook(application, normalizedPath, out caption);
                if (workbook != null)
                {
                    dynamic context = CreateHostContext(application, workbook, caption, RuntimeProbe.zc(720520352));
                    // A null context is not returned; control also falls back to the scan.
                    if (context != null)
                    {
                        return context;
                    }
                }
            }
        }
        catch
        {
        }

        // 遍历所有正在运行的实例
        foreach (Tuple<object, string> entry in GetRunningObjects())
        {
            try
            {
                // Item1 is used as the application object; Item2 is passed unchanged as the last
                // argument of BuildHostContext.
                dynamic application = entry.Item1;
                // Both are reset for each application, so a file-name match in one instance never
                // carries into the next.
                dynamic workbook = null;
                string workbookName = null;
                try
                {
                    int hwnd = (int)application.Hwnd;
                    uint processId;
                    GetWindowThreadProcessId(new IntPtr(hwnd), out processId);
                }
                catch
                {
                }

                foreach (dynamic item in application.Workbooks)
                {
                    try
                    {
                        string fullName = null;
                        try
                        {
                            fullName = item.FullName as string;
                        }
                        catch
                        {
                        }

                        // Workbooks whose full name is missing or cannot be read are skipped.
                        if (string.IsNullOrEmpty(fullName))
                        {
                            continue;
                        }

                        // A workbook matches on an equal normalized full path or just the same
                        // file name, so a same-named file in another folder also matches; an
                        // equal path wins over the first file-name match.
                        bool samePath = PathResolver.NormalizePath(fullName) == normalizedPath;
                        if (samePath || (workbook == null && PathResolver.HaveSameFileName(fullName, normalizedPath)))
                        {
                            workbook = item;
                            workbookName = null;
                            try
                            {
                                // If Name cannot be read, workbookName stays null but the match
                                // still stands.
                                workbookName = item.Name as string;
                            }
                            catch
                            {
                            }
                            if (samePath)
                            {
                                break;
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                // The first application with any match ends the search, even if a later instance
                // holds an exact path match.
                if (workbook != null)
                {
                    return BuildHostContext(application, workbook, workbookName, entry.Item2);
                }
            }
            catch
            {
            }
        }

        // Reached when neither the active instance nor any running entry yields a match.
        return null;
    }
}
