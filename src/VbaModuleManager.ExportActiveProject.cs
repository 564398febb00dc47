using Newtonsoft.Json;
using System.Data.Linq;
using System.Management;
using System.Net.Http;
using System.Windows.Forms;
using System.Xml.XPath;

namespace soldador
{
    public partial class VbaModuleManager
    {
        /// <summary>
        /// Exports the active project; exportPath may be omitted, leaving the folder choice to
        /// ExportVbProject.
        /// </summary>
        public bool ExportProject(string exportPath = null)
        {
            // The success result comes straight from ExportVbProject.
            return ExportProject(GetActiveProject(), exportPath);
        }
    }
}
