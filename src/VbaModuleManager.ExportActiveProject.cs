namespace soldador
{
    public partial class VbaModuleManager
    {
        /// <summary>
        /// Exports the active project; exportPath may be omitted, leaving the folder choice to
        /// the overload that takes the project.
        /// </summary>
        public bool ExportProject(string exportPath = null)
        {
            // The success result comes straight from the overload that takes the project.
            return ExportProject(GetActiveProject(), exportPath);
        }
    }
}
