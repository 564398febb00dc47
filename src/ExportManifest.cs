using System;
using System.Collections.Generic;

namespace soldador
{
    /// <summary>
    /// The export list (export_list.json) that VbaModuleManager writes into an export folder and
    /// that its importers and the sync service read back.
    /// </summary>
    public class ExportManifest
    {
        public string HostFile { get; set; }

        public string HostType { get; set; }

        public DateTime ExportTime { get; set; }

        public string LastExportSource { get; set; }

        /// <summary>Keyed by component name.</summary>
        public Dictionary<string, ModuleInfo> Modules { get; set; }
    }
}
