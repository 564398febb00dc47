using System.IO;
using System.Text;

/// <summary>
/// Reads and writes the watcher's settings files as UTF-8 text.
/// </summary>
internal static class FileStore
{
    public static string ReadText(string path)
    {
        return File.ReadAllText(path, Encoding.UTF8);
    }

    /// <summary>
    /// Copies the current file to path + ".bak", then writes the new content (UTF-8 without BOM).
    /// </summary>
    public static void SaveWithBackup(string path, string content)
    {
        if (File.Exists(path))
        {
            File.Copy(path, path + ".bak", true);
        }
        File.WriteAllText(path, content, new UTF8Encoding(false));
    }
}
