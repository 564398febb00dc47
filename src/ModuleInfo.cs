using System;

namespace soldador
{
    /// <summary>
    /// One component in the export list.
    /// </summary>
    public class ModuleInfo
    {
        public string Name { get; set; }

        /// <summary>Module, Class, Form or Document.</summary>
        public string Type { get; set; }

        /// <summary>The exported file, relative to the export folder, e.g. modules/Module1.bas.</summary>
        public string File { get; set; }

        public string UiFile { get; set; }

        public DateTime LastModified { get; set; }
    }
}
