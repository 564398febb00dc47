/// <summary>
/// Error log used by RemoteCheckClient and UsageTracker; it writes to Logger at its highest level.
/// </summary>
internal static class VolumeInfo
{
    public static void jgs(string message)
    {
        Logger.Warn(message);
    }
}
