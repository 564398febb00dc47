using System.IO;

/// <summary>
/// Exports a UserForm component into a folder.
/// </summary>
internal static class ComTypeDocumentationExporter
{
    /// <summary>
    /// Writes the form through the component's own Export as folder\Name.frm (the VBE adds the
    /// .frx beside it). Every caller passes false for the flag; they show no other meaning for it
    /// and it changes nothing here.
    /// </summary>
    public static void ExportForm(dynamic component, string folder, bool flag)
    {
        string name = component.Name;
        component.Export(Path.Combine(folder, name + ".frm"));
    }
}
