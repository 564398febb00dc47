using System;
using System.Collections.Generic;

namespace soldador
{
    internal static class TextDecoder
    {
        /// <summary>
        /// The code of an exported module file without the header the VBA editor writes before
        /// it: the VERSION line, the BEGIN ... END block (nested for forms) and the Attribute VB_
        /// lines. Line breaks become CRLF and a final one is dropped. Text without a header comes
        /// back unchanged but for the line breaks.
        /// </summary>
        public static string ExtractCodeBody(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            // A final line break ends the last line; it does not start another.
            int count = lines.Length > 0 && lines[lines.Length - 1].Length == 0 ? lines.Length - 1 : lines.Length;
            int start = 0;
            int depth = 0;
            for (; start < count; start++)
            {
                string line = lines[start].Trim();
                if (depth > 0)
                {
                    if (line.StartsWith("Begin", StringComparison.OrdinalIgnoreCase))
                    {
                        depth++;
                    }
                    else if (line.StartsWith("End", StringComparison.OrdinalIgnoreCase))
                    {
                        depth--;
                    }
                }
                else if (line.StartsWith("VERSION ", StringComparison.OrdinalIgnoreCase))
                {
                }
                else if (line.StartsWith("Begin", StringComparison.OrdinalIgnoreCase))
                {
                    depth++;
                }
                else if (!line.StartsWith("Attribute VB_", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
            }

            return string.Join("\r\n", new List<string>(lines).GetRange(start, count - start));
        }
    }
}
