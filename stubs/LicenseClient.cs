// Stand-in for the licence client library behind ActivationForm (LicenseClientFactory,
// LicenseClient, its saved-key store and LicenseEntry here; ConfigEntry and ConfigurationRecord in
// their own files). The library checks keys against its vendor's licence server, which cannot be had
// here. This stand-in keeps the saved key in a file under the user's application-data folder and
// computes the machine code from this machine; its server refuses every key, so no key, setting or
// start passes the check and the dialog never reports an activation.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// One entry of the verification modes the program hands to the client; no member of it is used.
/// </summary>
public sealed class LicenseEntry
{
}

public static class LicenseClientFactory
{
    /// <summary>
    /// Only appId is kept (it names the saved-key file): the key, modes, timeout and version would
    /// go to the server, which this stand-in does not reach.
    /// </summary>
    public static LicenseClient edn(string appId, string appKey, Dictionary<string, LicenseEntry> entries, int timeout, string version)
    {
        return new LicenseClient(appId);
    }
}

public sealed class LicenseClient
{
    /// <summary>
    /// The label of every refusal.
    /// </summary>
    public const string RefusalLabel = "Key refused: this build's licence server is a stand-in that refuses every key.";

    /// <summary>
    /// The saved key.
    /// </summary>
    public readonly SavedKeyStore bjq;

    internal LicenseClient(string appId)
    {
        this.bjq = new SavedKeyStore(appId);
    }

    /// <summary>
    /// The saved key, or an empty string when none is saved.
    /// </summary>
    public string bju()
    {
        return this.bjq.Load();
    }

    /// <summary>
    /// The account record. The server grants nothing, so the record is empty.
    /// </summary>
    public ConfigurationRecord izb()
    {
        return new ConfigurationRecord();
    }

    /// <summary>
    /// The machine code: a SHA-256 of this machine's name, processor count, platform and (where
    /// there is one) /etc/machine-id, shown as five groups of four hex digits.
    /// </summary>
    public string bjt()
    {
        string machineIdFile = "/etc/machine-id";
        string machineId = File.Exists(machineIdFile) ? File.ReadAllText(machineIdFile).Trim() : string.Empty;
        string source = Environment.MachineName + "|" + Environment.ProcessorCount + "|" + Environment.OSVersion.Platform + "|" + machineId;
        byte[] hash;
        using (SHA256 sha = SHA256.Create())
        {
            hash = sha.ComputeHash(Encoding.UTF8.GetBytes(source));
        }
        string hex = BitConverter.ToString(hash).Replace("-", string.Empty);
        return string.Join("-", hex.Substring(0, 4), hex.Substring(4, 4), hex.Substring(8, 4), hex.Substring(12, 4), hex.Substring(16, 4));
    }

    /// <summary>
    /// Checks a key with the server: typed is true for a key the user entered, false for the saved
    /// one. The server refuses every key, so the answer is never enabled and nothing is saved.
    /// </summary>
    public ConfigEntry bjt(string key, bool typed)
    {
        return new ConfigEntry(false, null, RefusalLabel);
    }
}

/// <summary>
/// Keeps the saved key in a file under the user's application-data folder, one file per app id.
/// </summary>
public sealed class SavedKeyStore
{
    private readonly string path;

    internal SavedKeyStore(string appId)
    {
        this.path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Program", "licence", appId + ".key");
    }

    internal string Load()
    {
        return File.Exists(this.path) ? File.ReadAllText(this.path).Trim() : string.Empty;
    }

    /// <summary>
    /// Saves the key; an empty or null key removes the saved one.
    /// </summary>
    public void bts(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            if (File.Exists(this.path))
            {
                File.Delete(this.path);
            }
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(this.path));
        File.WriteAllText(this.path, key);
    }
}
