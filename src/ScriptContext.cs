using System;
using System.Collections.Generic;
using System.IO;

namespace soldador
{
    /// <summary>
    /// What VbaModuleManager asks of the VBA editor it works in: a project's document path, the
    /// host a project belongs to, and the open documents with their projects.
    /// </summary>
    internal sealed class ScriptContext
    {
        private static readonly string[] excelExtensions = { ".xls", ".xlsx", ".xlsm", ".xlsb", ".xla", ".xlam", ".xlt", ".xltm" };
        private static readonly string[] wordExtensions = { ".doc", ".docx", ".docm", ".dot", ".dotm" };

        private readonly dynamic vbe;

        public ScriptContext(dynamic vbe)
        {
            this.vbe = vbe;
        }

        /// <summary>
        /// The full path of the document holding the project; null when the project has none
        /// (never saved) or cannot be read.
        /// </summary>
        public string GetProjectFilePath(dynamic vbProject)
        {
            try
            {
                string path = vbProject.FileName;
                return string.IsNullOrEmpty(path) ? null : path;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public bool IsExcelProject(dynamic vbProject)
        {
            return HasExtension(GetProjectFilePath(vbProject), excelExtensions);
        }

        public bool IsWordProject(dynamic vbProject)
        {
            return HasExtension(GetProjectFilePath(vbProject), wordExtensions);
        }

        /// <summary>
        /// Document path to project for every open project that has a document path; paths are
        /// compared ignoring case.
        /// </summary>
        public Dictionary<string, object> GetWorkbookToProjectMapping()
        {
            var mapping = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (dynamic project in this.vbe.VBProjects)
            {
                string path = GetProjectFilePath(project);
                if (!string.IsNullOrEmpty(path))
                {
                    mapping[path] = project;
                }
            }
            return mapping;
        }

        private static bool HasExtension(string path, string[] extensions)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            string extension = Path.GetExtension(path);
            return Array.Exists(extensions, e => string.Equals(e, extension, StringComparison.OrdinalIgnoreCase));
        }
    }
}
