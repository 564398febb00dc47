using System.Threading;

/// <summary>
/// Tells the project watcher that the program itself is changing the VBA project, so the
/// watcher does not mirror those changes.
/// </summary>
internal static class ExclusiveScope
{
    // Number of exclusive spans now open; no code in src/ opens one yet.
    private static int depth;

    public static bool IsInScope()
    {
        return Volatile.Read(ref depth) > 0;
    }
}
