/*
 * Builds a case-insensitive map from each worksheet's visible name to its VBA code name, for the
 * workbook at a given path. The workbook is first looked up in ComObjectCache by file path.
 * Failing that, the Excel application found through the host window handle is searched for an open
 * workbook whose normalized path matches. The last fallback is the workbook that owns the given
 * worksheet. Lookup failures are swallowed, so callers get an empty or partial map rather than an
 * exception.
 */
using System;
using System.Collections.Generic;

namespace soldador
{
    /// <summary>
    /// VBA模块管理器
    /// </summary>
    public partial class VbaModuleManager
    {
        private Dictionary<string, string> ReadSheetCodeNames(dynamic worksheet, string documentPath)
        {
            // Keys compare ignoring case, so lookups with "Sheet1" and "SHEET1" find the same
            // entry.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // A blank or whitespace path returns the empty map before any COM access.
                if (string.IsNullOrWhiteSpace(documentPath))
                {
                    return result;
                }
                dynamic hostWorkbook = null;
                try
                {
                    ComObjectCache.WindowInfo cachedInfo = ComObjectCache.ResolveFile(documentPath);
                    hostWorkbook = cachedInfo != null ? cachedInfo.Source : null;
                }
                catch
                {
                }

                if (hostWorkbook == null)
                {
                    try
                    {
                        ComObjectCache.WindowInfo windowInfo = ComObjectCache.FromHandle(new IntPtr(hostObject.Application.Hwnd));
                        dynamic application = windowInfo != null ? windowInfo.Instance : null;
                        if (application != null)
                        {
                            // Both the target path and each workbook path go through the same
                            // normalizer, so the equality check compares like with like.
                            string normalizedPath = PathResolver.NormalizePath(documentPath);
                            try
                            {
                                foreach (dynamic workbook in application.Workbooks)
                                {
                                    try
                                    {
                                        string workbookPath = PathResolver.NormalizePath(PathResolver.GetWorkbookPath(workbook));
                                        if (!string.IsNullOrEmpty(workbookPath) && workbookPath == normalizedPath)
                                        {
                                            hostWorkbook = workbook;
                                            break;
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            catch
                            {
                            }

                            // The worksheet is optional here. With a null worksheet and no path
                            // match, the method returns the empty map below.
                            if (hostWorkbook == null && worksheet != null)
                            {
                                hostWorkbook = FindWorkbookForSheet(application, worksheet);
                            }
                        }
                    }
                    catch
                    {
                    }

                    if (hostWorkbook == null)
                    {
                        return result;
                    }
                }

                foreach (dynamic sheet in hostWorkbook.Worksheets)
                {
                    // Each sheet has its own try, so a sheet whose properties throw is skipped
                    // while the others are still mapped.
                    try
                    {
                        string name = sheet.Name;
                        string codeName = sheet.CodeName;
                        // Indexer assignment means a duplicate key overwrites the earlier entry
                        // instead of throwing as Add would.
                        result[name] = codeName;
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception)
            {
            }

            return result;
        }
    }
}
