using System;
using System.IO;

namespace soldador
{
    public partial class VbaModuleManager
    {
        private int? ReadNullableIntProperty(object target, string itemName)
        {
            if (target == null || string.IsNullOrEmpty(itemName))
            {
                return null;
            }

            try
            {
                object container = target.GetType().InvokeMember(StringDecoder.zc(720585751), System.Reflection.BindingFlags.GetProperty, null, target, null);
                if (container == null)
                {
                    return null;
                }

                object item = container.GetType().InvokeMember(StringDecoder.zc(720594554), System.Reflection.BindingFlags.InvokeMethod, null, container, new object[] { itemName });
                if (item == null)
                {
                    return null;
                }

                dynamic value = item.GetType().InvokeMember(StringDecoder.zc(720587800), System.Reflection.BindingFlags.GetProperty, null, item, null);
                return value != null ? (int?)(int)value : (int?)null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a name from baseName plus a suffix of a decoded string and index, cutting
        /// baseName so the result stays within 31 characters. For example, a 3-character suffix
        /// leaves 28 characters for a 40-character base, giving 31 in total. An empty or null base
        /// is replaced by a decoded default first.
        /// </summary>
        private string BuildUniqueModuleName(string baseName, int index)
        {
            string suffix = StringDecoder.zc(720573440) + index.ToString();
            if (string.IsNullOrEmpty(baseName))
            {
                baseName = StringDecoder.zc(720521508);
            }

            int maxLength = 31 - suffix.Length;
            // A suffix of 31 or more characters would make maxLength zero or negative, so at least
            // one base character is kept, and the result is then longer than 31.
            if (maxLength < 1)
            {
                maxLength = 1;
            }

            string prefix = baseName.Length > maxLength ? baseName.Substring(0, maxLength) : baseName;
            return prefix + suffix;
        }

        private string NormalizeModulePath(string path)
        {
            // Null becomes empty, one decoded substring is swapped for another, and then leading
            // slashes are removed.
            return (path ?? string.Empty).Replace(StringDecoder.zc(720522826), StringDecoder.zc(720525419)).TrimStart('/');
        }

        /// <summary>
        /// Returns fullPath relative to rootPath, or null when either is empty, the path lies
        /// outside the root, or path resolution throws.
        /// </summary>
        private string GetRelativePathWithin(string rootPath, string fullPath)
        {
            if (string.IsNullOrEmpty(rootPath) || string.IsNullOrEmpty(fullPath))
            {
                return null;
            }

            try
            {
                string root = Path.GetFullPath(rootPath).TrimEnd(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
                string target = Path.GetFullPath(fullPath);
                // Trailing separators are trimmed from the root and exactly one is added back, so
                // a root "C:\a" does not match "C:\ab\x". A target equal to the root also returns
                // null. For example, root "C:\src\" and "C:\src\mod\A.bas" give "mod\A.bas".
                string rootWithSeparator = root + Path.DirectorySeparatorChar;
                if (!target.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                return target.Substring(rootWithSeparator.Length);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Targets whatever GetActiveProject returns.
        /// </summary>
        public bool ImportModuleByPath(string filePath)
        {
            return ImportModuleByPath(GetActiveProject(), filePath);
        }

        public bool ImportFolderByPath(object vbProject, string folderPath)
        {
            if (vbProject == null)
            {
                return false;
            }

            try
            {
                if (!Directory.Exists(folderPath))
                {
                    return false;
                }

                // Searches every subdirectory with a decoded search pattern.
                string[] files = Directory.GetFiles(folderPath, StringDecoder.zc(720521484), SearchOption.AllDirectories);
                int imported = 0;

                // A file that returns false does not stop the loop, but any exception aborts the
                // whole import and yields false.
                foreach (var file in files)
                {
                    if (ImportModuleByPath(vbProject, file))
                    {
                        imported++;
                    }
                }

                // Returns true only if at least one file was imported, so an empty folder yields
                // false.
                return imported > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool ImportFolderByPath(string folderPath)
        {
            return ImportFolderByPath(GetActiveProject(), folderPath);
        }
    }
}
