using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace soldador
{
    public partial class VbaModuleManager
    {
        /// <summary>
        /// Whether a project has a component of a name, and that component's kind code.
        /// </summary>
        private sealed class ModuleStatus
        {
            public bool Exists { get; set; }

            public int Type { get; set; }
        }

        /// <summary>
        /// Exports every component whose code differs from its file in exportPath (or has no
        /// file there yet), in the layout and with the export list ExportProject writes. The
        /// files are found through the export list already in the folder; the list is written
        /// anew with every component of the project.
        /// </summary>
        public bool ExportChangedModules(dynamic vbProject, string exportPath)
        {
            if (vbProject == null || string.IsNullOrEmpty(exportPath))
            {
                return false;
            }

            try
            {
                Directory.CreateDirectory(exportPath);
                string manifestPath = Path.Combine(exportPath, "export_list.json");
                ExportManifest previous = null;
                if (File.Exists(manifestPath))
                {
                    previous = JsonConvert.DeserializeObject<ExportManifest>(File.ReadAllText(manifestPath, Encoding.UTF8));
                }

                string hostDocument = GetHostDocument(vbProject);
                var records = new ExportManifest
                {
                    HostFile = hostDocument,
                    HostType = GetHostType(vbProject),
                    ExportTime = DateTime.UtcNow,
                    LastExportSource = "VbaModuleManager.ExportChangedModules",
                    Modules = new Dictionary<string, ModuleInfo>()
                };
                Dictionary<string, string> documentNames = BuildExportContext(vbProject, hostDocument);

                foreach (dynamic component in vbProject.VBComponents)
                {
                    string name = component.Name;
                    ModuleInfo known = null;
                    if (previous?.Modules != null && previous.Modules.TryGetValue(name, out known) && IsFileCurrent(component, exportPath, known))
                    {
                        records.Modules[name] = known;
                        continue;
                    }
                    ExportModule(component, exportPath, records, documentNames);
                }

                SaveManifest(manifestPath, records);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// True when the entry's file exists and holds the component's code; the header the
        /// editor writes and trailing line breaks are left out of the comparison.
        /// </summary>
        private bool IsFileCurrent(dynamic component, string exportPath, ModuleInfo entry)
        {
            if (string.IsNullOrEmpty(entry?.File))
            {
                return false;
            }
            string filePath = Path.Combine(exportPath, entry.File);
            if (!File.Exists(filePath))
            {
                return false;
            }
            string fileCode = TextDecoder.ExtractCodeBody(FileReader.ReadTextDetectEncoding(filePath));
            string code = GetComponentCode(component);
            return (NormalizeSourceText(fileCode) ?? string.Empty).TrimEnd('\r', '\n') == (NormalizeSourceText(code) ?? string.Empty).TrimEnd('\r', '\n');
        }

        /// <summary>
        /// The whole code of a component; an empty module gives an empty string.
        /// </summary>
        private string GetComponentCode(dynamic component)
        {
            dynamic codeModule = component.CodeModule;
            int count = (int)codeModule.CountOfLines;
            return count > 0 ? (string)codeModule.Lines[1, count] : string.Empty;
        }

        /// <summary>
        /// Reading the components throws when access to the project's object model is not trusted
        /// (or the project is locked), which ends the export.
        /// </summary>
        private void EnsureVbaProjectAccessTrust(dynamic vbProject)
        {
            int count = (int)vbProject.VBComponents.Count;
        }

        /// <summary>
        /// The path of the document that holds the project; null when it has none or cannot be
        /// read.
        /// </summary>
        private string GetHostDocument(dynamic vbProject)
        {
            return GetProjectFilePath(vbProject);
        }

        private string GetHostType(dynamic vbProject)
        {
            if (IsExcelProject(vbProject))
            {
                return "Excel";
            }
            if (IsWordProject(vbProject))
            {
                return "Word";
            }
            return "Unknown";
        }

        /// <summary>
        /// A file left from an earlier export is deleted.
        /// </summary>
        private void DeleteFileIfExists(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Component name (a sheet's CodeName) to sheet name for the host workbook, the map
        /// ExportModule takes to name document files; empty when the workbook cannot be reached.
        /// </summary>
        private Dictionary<string, string> BuildExportContext(dynamic vbProject, string hostDocument)
        {
            var documentNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> sheetCodeNames = ReadSheetCodeNames(null, hostDocument);
            foreach (KeyValuePair<string, string> pair in sheetCodeNames)
            {
                documentNames[pair.Value] = pair.Key;
            }
            return documentNames;
        }

        /// <summary>
        /// A document's file name: the sheet name when known, else the component name.
        /// </summary>
        private string ResolveDocumentName(string componentName, string documentName)
        {
            return string.IsNullOrEmpty(documentName) ? componentName : documentName;
        }

        private void ExportStandardModule(dynamic component, string filePath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            component.Export(filePath);
        }

        private void ExportClassModule(dynamic component, string filePath)
        {
            ExportStandardModule(component, filePath);
        }

        private void ExportDocumentModule(dynamic component, string filePath)
        {
            ExportStandardModule(component, filePath);
        }

        /// <summary>
        /// formPath has no extension; the form goes to formPath.frm (the editor writes its .frx
        /// beside it).
        /// </summary>
        private void ExportFormModule(dynamic component, string formPath)
        {
            ExportStandardModule(component, formPath + ".frm");
        }

        /// <summary>
        /// Writes the export list as ExportProject does: indented JSON, UTF-8 without a byte order
        /// mark.
        /// </summary>
        private void SaveManifest(string manifestPath, ExportManifest manifest)
        {
            string json = JsonConvert.SerializeObject(manifest, Formatting.Indented);
            File.WriteAllText(manifestPath, json, new UTF8Encoding(false));
        }

        private string GetModuleName(string exportDirectory, string filePath)
        {
            return Path.GetFileNameWithoutExtension(filePath);
        }

        /// <summary>
        /// The module name a manifest entry's file stands for: its file name without extension.
        /// </summary>
        private string ResolveEntryName(string file)
        {
            return Path.GetFileNameWithoutExtension(file);
        }

        /// <summary>
        /// Imports one module file under moduleName; when a manifest is given, the file is
        /// registered in it (its path relative to exportDirectory when it lies inside).
        /// </summary>
        private bool ImportModuleFile(dynamic vbProject, string exportDirectory, string filePath, string moduleName, ExportManifest manifest)
        {
            string relativePath = GetRelativePathWithin(exportDirectory, filePath);
            var module = new ModuleInfo
            {
                Name = moduleName,
                Type = GetModuleTypeName(GetComponentKind(filePath)),
                File = relativePath != null ? NormalizeModulePath(relativePath) : filePath,
                UiFile = null,
                LastModified = DateTime.UtcNow
            };
            if (!TryImportModule(vbProject, module, exportDirectory))
            {
                return false;
            }
            if (manifest != null)
            {
                manifest.Modules[moduleName] = module;
            }
            return true;
        }

        /// <summary>
        /// Imports the module files (.bas, .cls, .frm) under importPath that the manifest does not
        /// list and that were not imported already, and adds them to the manifest. Returns how
        /// many came in.
        /// </summary>
        private int ImportUnexportedComponents(dynamic vbProject, string importPath, ExportManifest manifest, HashSet<string> importedFiles)
        {
            var listedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ModuleInfo item in manifest.Modules.Values)
            {
                if (!string.IsNullOrEmpty(item?.File))
                {
                    listedFiles.Add(NormalizeModulePath(item.File));
                }
            }

            int imported = 0;
            foreach (string file in Directory.GetFiles(importPath, "*.*", SearchOption.AllDirectories))
            {
                string extension = Path.GetExtension(file).ToLowerInvariant();
                if (extension != ".bas" && extension != ".cls" && extension != ".frm")
                {
                    continue;
                }
                string relativePath = NormalizeModulePath(GetRelativePathWithin(importPath, file));
                if (importedFiles.Contains(relativePath) || listedFiles.Contains(relativePath))
                {
                    continue;
                }
                if (ImportModuleFile(vbProject, importPath, file, SanitizeModuleName(Path.GetFileNameWithoutExtension(file)), manifest))
                {
                    importedFiles.Add(relativePath);
                    imported++;
                }
            }
            return imported;
        }

        /// <summary>
        /// The component kind a module file holds, by its extension: .frm a form, .cls a class,
        /// anything else a standard module.
        /// </summary>
        private int GetComponentKind(string filePath)
        {
            string extension = Path.GetExtension(filePath).ToLowerInvariant();
            return extension == ".frm" ? 3 : extension == ".cls" ? 2 : 1;
        }

        /// <summary>
        /// Names are compared ignoring case, as the editor does.
        /// </summary>
        private ModuleStatus GetModuleStatus(dynamic components, string name)
        {
            var status = new ModuleStatus();
            foreach (dynamic component in components)
            {
                if (string.Equals((string)component.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    status.Exists = true;
                    status.Type = (int)component.Type;
                    break;
                }
            }
            return status;
        }

        /// <summary>
        /// A document module already exists in the document's project; its code is replaced from
        /// the file.
        /// </summary>
        private bool ImportDocumentModule(dynamic doc, ModuleInfo module, string folderPath)
        {
            return TryImportModule(doc.VBProject, module, folderPath);
        }

        /// <summary>
        /// Creates the component for a module entry in the document's project; the caller fills in
        /// the code from the file.
        /// </summary>
        private object AddVBAFromFile(dynamic doc, ModuleInfo module)
        {
            return CreateComponent(doc.VBProject, module);
        }

        /// <summary>
        /// The workbook of the application whose sheets include the given sheet; null when none.
        /// </summary>
        private dynamic FindWorkbookForSheet(dynamic application, dynamic worksheet)
        {
            foreach (dynamic workbook in application.Workbooks)
            {
                foreach (dynamic sheet in workbook.Worksheets)
                {
                    if ((object)sheet == (object)worksheet)
                    {
                        return workbook;
                    }
                }
            }
            return null;
        }
    }
}
