using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

internal sealed partial class BackupRunner
{
    /// <summary>
    /// Returns the single non-loopback port whose started tests include an "expert" entry with
    /// optimization 100 or 11, or null. Null also comes back for an empty path, a null portRegistry,
    /// zero or several matches, or any exception.
    /// </summary>
    private object FindMatchingPort(string path)
    {
        if (!string.IsNullOrEmpty(path) && portRegistry != null)
        {
            try
            {
                string fileName = Path.GetFileName(path);
                if (string.IsNullOrEmpty(fileName)) { return null; }

                dynamic match = null;
                int matchCount = 0;

                foreach (dynamic port in (IEnumerable)portRegistry._ports)
                {
                    try
                    {
                        string host = null;
                        try { host = port.ip as string; } catch { }
                        // Loopback entries are skipped. A port whose ip cannot be read keeps a
                        // null host and is still checked.
                        if (string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase)) { continue; }

                        bool hasOptimization = false;
                        try
                        {
                            // A port whose testsStarted is missing or not enumerable counts as
                            // having no optimization, because the outer catch swallows the
                            // failure.
                            foreach (dynamic test in (IEnumerable)port.testsStarted)
                            {
                                try
                                {
                                    if (string.Equals(test.ip as string, "expert", StringComparison.OrdinalIgnoreCase))
                                    {
                                        if ((int)test.optimization == 100 || (int)test.optimization == 11)
                                        {
                                            hasOptimization = true;
                                            break;
                                        }
                                    }
                                }
                                catch { }
                            }
                        }
                        catch { }

                        if (!hasOptimization) { continue; }

                        // All matches are counted so that a second match rejects the result
                        // instead of replacing it.
                        matchCount++;
                        match = port;
                    }
                    catch { }
                }

                // With two matching ports, matchCount is 2 and null is returned even though match
                // holds the last one.
                if (matchCount == 1 && match != null)
                {
                    return match;
                }
            }
            catch (Exception)
            {
            }
        }
        return null;
    }
}
