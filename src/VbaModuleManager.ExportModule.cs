/*
 * Writes one VBA component to a file under the export root, choosing the folder and extension by
 * its numeric type code, then records it in the manifest. Codes 1, 2, 3 and 100 go to modules,
 * classes, forms and documents; any other code writes nothing and adds no manifest entry.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace soldador
{
    public partial class VbaModuleManager
    {
        private void ExportModule(dynamic component, string exportRoot, ExportManifest manifest, Dictionary<string, string> documentNames = null)
        {
            string name = component.Name;
            string typeName = this.GetModuleTypeName(component.Type);
            int kind = (int)component.Type;
            string file = string.Empty;

            switch (kind)
            {
                case 1:
                    file = $"modules/{name}.bas";
                    this.ExportStandardModule(component, Path.Combine(exportRoot, "modules", $"{name}.bas"));
                    break;
                case 2:
                    file = $"classes/{name}.cls";
                    this.ExportClassModule(component, Path.Combine(exportRoot, "classes", $"{name}.cls"));
                    break;
                case 3:
                    // The form export receives a path with no extension, while the manifest
                    // records the .frm name.
                    string formPath = Path.Combine(exportRoot, "forms", name);
                    file = $"forms/{name}.frm";
                    this.ExportFormModule(component, formPath);
                    break;
                case 100:
                    string documentName = null;
                    // When the map is null or lacks the name, documentName stays null for
                    // ResolveDocumentName.
                    if (documentNames != null) documentNames.TryGetValue(name, out documentName);
                    string fileName = this.ResolveDocumentName(name, documentName);
                    file = $"documents/{fileName}.cls";
                    this.ExportDocumentModule(component, Path.Combine(exportRoot, "documents", $"{fileName}.cls"));
                    break;
            }

            if (!string.IsNullOrEmpty(file))
            {
                // The indexer replaces any earlier entry with the same component name rather than
                // throwing.
                manifest.Modules[name] = new ModuleInfo
                {
                    Name = name,
                    Type = typeName,
                    File = file,
                    UiFile = null,
                    LastModified = DateTime.UtcNow
                };
            }
        }
    }
}
