using System.IO;
using System.Text;

namespace soldador
{
    internal static class FileReader
    {
        /// <summary>
        /// Reads a text file whatever its encoding: a byte order mark decides when present;
        /// otherwise UTF-8 when the bytes are valid UTF-8, else the system's ANSI code page, which
        /// the VBA editor uses when it exports.
        /// </summary>
        public static string ReadTextDetectEncoding(string path)
        {
            try
            {
                return File.ReadAllText(path, new UTF8Encoding(false, true));
            }
            catch (DecoderFallbackException)
            {
                return File.ReadAllText(path, Encoding.Default);
            }
        }
    }
}
