using System;

internal static class PathResolver
{
    /// <summary>
    /// 获取执行document的它属的文件路径（虚拟化网站文件其实检索到的不是实际自己的路径）
    /// </summary>
    public static string? FindFilePath(dynamic? target)
    {
        if (target == null)
        {
            return null;
        }
        try
        {
            string? raw = null;
            // Reading FullName over COM can throw for closed or detached documents. Such a
            // document is treated like one with no path.
            try { raw = (string?)target.FullName; } catch { }
            if (string.IsNullOrEmpty(raw))
            {
                return null;
            }
            try
            {
                // Marked paths must carry both "${asd" and "asd}$". A path with only one of them
                // takes the ordinary trimming route.
                if (ContainsPathMarkers(raw))
                {
                    string? markedPath = (string?)ResolveMarkedPath(target);
                    if (!string.IsNullOrEmpty(markedPath))
                    {
                        return markedPath;
                    }
                }
            }
            catch (Exception) { }
            // If nothing is trimmed, the raw path is used unchanged.
            string normalized = TrimToKnownExtension(raw) ?? raw;
            try
            {
                string ext = System.IO.Path.GetExtension(normalized)?.ToLowerInvariant();
                if (!string.IsNullOrEmpty(ext) && Array.IndexOf(new[] { ".doc", ".docx", ".dot", ".dotx", ".docm", ".dotm" }, ext) >= 0)
                {
                    // A copy counts as temporary if the raw name ends in ".tmp" or if trimming
                    // changed the file name. Only then are the open documents searched for the
                    // real file.
                    bool isTempSourceName = raw.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) || !string.Equals(System.IO.Path.GetFileName(raw), System.IO.Path.GetFileName(normalized), StringComparison.OrdinalIgnoreCase);
                    if (isTempSourceName)
                    {
                        try
                        {
                            dynamic? fullName = null;
                            try { fullName = target.FullName; } catch { }
                            if (fullName != null)
                            {
                                ComObjectCache.WindowInfo? window = ComObjectCache.FromHandle(new IntPtr(target.Application.Hwnd));
                                dynamic? owner = window != null ? window.Instance : null;
                                if (owner != null)
                                {
                                    string fileName = System.IO.Path.GetFileName(normalized);
                                    // Documents are matched by file name alone, ignoring case. If
                                    // two open documents share a name from different folders, the
                                    // first one enumerated is returned.
                                    foreach (var item in owner.Documents)
                                    {
                                        try
                                        {
                                            string? itemPath = (string?)ReadPathProperty(item);
                                            if (!string.IsNullOrEmpty(itemPath) && string.Equals(System.IO.Path.GetFileName(itemPath), fileName, StringComparison.OrdinalIgnoreCase))
                                            {
                                                return itemPath;
                                            }
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception) { }
            // normalized falls back to raw, which is non-empty at this point, so the result is
            // only null when an exception escapes.
            return string.IsNullOrEmpty(normalized) ? raw : normalized;
        }
        catch (Exception)
        {
            return null;
        }
    }
    /// <summary>
    /// Same job as FindFilePath; the name its callers use.
    /// </summary>
    public static string? Resolve(dynamic? target)
    {
        return FindFilePath(target);
    }
    /// <summary>
    /// The raw FullName, as ReadPathProperty reads it.
    /// </summary>
    public static string? GetFullName(dynamic? target)
    {
        return ReadPathProperty(target);
    }
    /// <summary>
    /// A workbook's FullName, as ReadPathProperty reads it.
    /// </summary>
    public static string? GetWorkbookPath(dynamic? target)
    {
        return ReadPathProperty(target);
    }
    /// <summary>
    /// 获取document.FullName（原始值）
    /// </summary>
    public static string? ReadPathProperty(dynamic? target)
    {
        if (target == null)
        {
            return null;
        }
        try
        {
            string? path = (string?)target.FullName;
            // An empty FullName is returned as null, so callers have a single case to test.
            return string.IsNullOrEmpty(path) ? null : path;
        }
        catch (Exception)
        {
            return null;
        }
    }
    public static string? NormalizePath(string? path)
    {
        if (string.IsNullOrEmpty(path)) return path;
        try
        {
            // The path is lower-cased so comparisons ignore case. If GetFullPath rejects the path,
            // the input is still lower-cased and returned rather than failing.
            return System.IO.Path.GetFullPath(path).ToLowerInvariant();
        }
        catch { return path.ToLowerInvariant(); }
    }
    /// <summary>
    /// Same job as NormalizePath; the name its callers use.
    /// </summary>
    public static string? Normalize(string? path)
    {
        return NormalizePath(path);
    }
    public static string? TrimToKnownExtension(string? path)
    {
        if (string.IsNullOrEmpty(path)) return path;
        try
        {
            // 先截取文件名部分，并生成稳定的规范化文件名（避免 Substring(0, -1) 导致 ArgumentOutOfRangeException）
            string dir = System.IO.Path.GetDirectoryName(path);
            string file = System.IO.Path.GetFileName(path);
            // A path ending in a separator has no file name, so it is returned untouched.
            if (string.IsNullOrEmpty(file))
            {
                return path;
            }
            var tokens = new[] { ".docx", ".docm", ".doc", ".html", ".htm", ".xml", ".mht" };
            string fileLower = file.ToLowerInvariant();
            foreach (var t in tokens)
            {
                // Tokens are tried in list order and the first hit wins, so ".docx" and ".docm" have
                // to come before ".doc". Otherwise "a.docx" would be cut to "a.doc". The file name is
                // searched in lower case but cut from the original, so the casing is kept. For
                // example, "Report.DOCX~12.tmp" becomes "Report.DOCX".
                int idx = fileLower.IndexOf(t, StringComparison.Ordinal);
                if (idx >= 0)
                {
                    string normalizedFile = file.Substring(0, idx + t.Length);
                    // A bare file name with no folder is returned without Combine.
                    if (string.IsNullOrEmpty(dir))
                        return normalizedFile;
                    return System.IO.Path.Combine(dir, normalizedFile);
                }
            }
            return path;
        }
        catch { return path; }
    }
    private static bool ContainsPathMarkers(string? path)
    {
        try
        {
            string inPath = path.ToLowerInvariant();
            return inPath.Contains("${asd") && inPath.Contains("asd}$");
        }
        catch { return false; }
    }
    private static string? ResolveMarkedPath(dynamic? target)
    {
        try
        {
            if (target == null)
            {
                return null;
            }
            dynamic? fullName = null;
            try { fullName = target.FullName; } catch { }
            if (fullName == null)
            {
                return null;
            }
            ComObjectCache.WindowInfo? window = ComObjectCache.FromHandle(new IntPtr(target.Application.Hwnd));
            dynamic? owner = window != null ? window.Instance : null;
            if (owner == null)
            {
                return null;
            }
            foreach (var item in owner.Documents)
            {
                try
                {
                    dynamic? document = null;
                    try { document = item.Document; } catch { }
                    if (document == null)
                    {
                        continue;
                    }
                    // The item's inner Document is compared with the target by base name only. The
                    // item's own path is what gets returned.
                    if (HaveSameFileNameObjects(document, target))
                    {
                        return (string?)ReadPathProperty(item);
                    }
                }
                catch { }
            }
        }
        catch (Exception) { }
        return null;
    }
    internal static bool HaveSameFileNameObjects(dynamic? first, dynamic? second)
    {
        try
        {
            string? fullName1 = null;
            string? fullName2 = null;
            try { fullName1 = (string)first?.FullName; } catch { }
            try { fullName2 = (string)second?.FullName; } catch { }
            string base1 = ExtractBaseName(fullName1);
            string base2 = ExtractBaseName(fullName2);
            // An empty base name never matches, so two objects without names are not counted as
            // the same file.
            if (string.IsNullOrEmpty(base1) || string.IsNullOrEmpty(base2))
            {
                return false;
            }
            return string.Equals(base1, base2, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }
    internal static bool HaveSameFileName(string? fullNameA, string? fullNameB)
    {
        try
        {
            string baseA = ExtractBaseName(fullNameA);
            string baseB = ExtractBaseName(fullNameB);
            if (string.IsNullOrEmpty(baseA) || string.IsNullOrEmpty(baseB)) return false;
            return string.Equals(baseA, baseB, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
    private static string ExtractBaseName(string? path)
    {
        // Empty or null input gives null, which the callers treat as "no match".
        if (string.IsNullOrEmpty(path)) return null;
        string fileName = null;
        try { fileName = System.IO.Path.GetFileName(path); } catch { }
        if (string.IsNullOrEmpty(fileName)) return null;
        try
        {
            var match = System.Text.RegularExpressions.Regex.Match(fileName, @"^(?<baseName>.+?)\.(?:[A-Z]+)$", System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (match.Success)
            {
                var captured = match.Groups["baseName"].Value;
                if (!string.IsNullOrEmpty(captured)) return captured;
            }
        }
        catch { }
        return fileName;
    }
    public static string? BuildExtensionSuffixedPath(string? path)
    {
        // Null stands for "no export path". Every failure below maps to it as well.
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }
        try
        {
            string directory = System.IO.Path.GetDirectoryName(path);
            string formatToken = System.IO.Path.GetExtension(path).TrimStart('.').Replace('.', '_');
            // The extension loses its dot and is folded into the name, followed by ".htm". For
            // example, "C:\d\a.docx" becomes "C:\d\a_❤️_SELRIZOdocx.htm", so exports of "a.doc"
            // and "a.docx" get different names.
            string fileName = System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.GetFileName(path)) + "_\u2764\ufe0f_SELRIZO" + formatToken + ".htm";
            return System.IO.Path.Combine(directory, fileName);
        }
        catch (Exception)
        {
            return null;
        }
    }
    public static string GetExportPath(string? outputPath)
    {
        if (string.IsNullOrEmpty(outputPath))
        {
            return null;
        }
        // With the default export mode, the HTML always sits next to the document.
        if (soldador.UserConfig.AppSettings.Instance.ExportModeSetting == default)
        {
            return BuildExtensionSuffixedPath(outputPath);
        }
        string cacheOnlyPath = BuildExtensionSuffixedPath(outputPath);
        // In other modes, the path next to the document is kept only when the workspace marker
        // matches. Otherwise the export goes into a folder under the workspace root.
        if (WorkspaceResolver.IsMatchingMarker(cacheOnlyPath, outputPath))
        {
            return cacheOnlyPath;
        }
        string cacheDir = WorkspaceResolver.ResolveWorkspaceRoot();
        string safeFileName = WorkspaceResolver.BuildFolderName(outputPath);
        return System.IO.Path.Combine(cacheDir, safeFileName);
    }
    public static string? GetExportScriptPath(string? outputPath)
    {
        if (string.IsNullOrEmpty(outputPath))
        {
            return null;
        }
        try
        {
            string exportOutputPath = GetExportPath(outputPath);
            if (string.IsNullOrEmpty(exportOutputPath))
            {
                return null;
            }
            // The bundled script is looked for under the export path. For example,
            // ".../a_❤️_SELRIZOdocx.htm" gives ".../a_❤️_SELRIZOdocx.htm/components/prod.min.js".
            return System.IO.Path.Combine(System.IO.Path.Combine(exportOutputPath, "components"), "prod.min.js");
        }
        catch
        {
            return null;
        }
    }
}
