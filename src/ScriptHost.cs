namespace soldador
{
    /// <summary>
    /// Brings module files into a project through the VBA editor's own import.
    /// </summary>
    internal sealed class ScriptHost
    {
        private readonly dynamic host;

        public ScriptHost(dynamic host)
        {
            this.host = host;
        }

        /// <summary>
        /// Imports the form file when there is one (it carries the designer), else the class file,
        /// else the module file, into the project (the editor's active project when none is
        /// given), and gives the new component the name. Errors are thrown to the caller.
        /// </summary>
        public bool ImportModule(string name, string basFile, string frmFile, string clsFile, dynamic project)
        {
            dynamic target = project ?? this.host.ActiveVBProject;
            string file = frmFile ?? clsFile ?? basFile;
            dynamic component = target.VBComponents.Import(file);
            // The editor names an imported component after its Attribute VB_Name line (or a
            // numbered name when taken), so the wanted name is set afterwards.
            if (!string.IsNullOrEmpty(name) && (string)component.Name != name)
            {
                component.Name = name;
            }
            return true;
        }
    }
}
