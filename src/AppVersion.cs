/// <summary>
/// The program's version, as shown in the activation dialog's title.
/// </summary>
internal static class AppVersion
{
    public static string GetVersionString()
    {
        return typeof(AppVersion).Assembly.GetName().Version.ToString();
    }
}
