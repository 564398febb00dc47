/// <summary>
/// Tells the project watcher that the program itself is changing the VBA project, so the
/// watcher does not mirror those changes.
/// </summary>
internal static class ExclusiveScope
{
    // Number of exclusive spans open; nothing in src/ opens one.
    private static int depth;

    public static bool IsInScope()
    {
        return depth > 0;
    }
}
