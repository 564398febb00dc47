using System;

/// <summary>
/// The program's entry: reads the launcher options from the command line and runs the service until
/// it is shut down (Ctrl+C, the hub's shutdown command or process exit).
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // A first argument naming a verb opens that dialog instead of running the service.
        if (args.Length > 0 && args[0] == "settings")
        {
            return soldador.UserConfig.AppSettings.Instance.ShowConfigDialog() ? 0 : 1;
        }

        if (args.Length > 0 && args[0] == "activate")
        {
            using (var form = new ActivationForm("Program", string.Empty, AppVersion.GetVersionString(), null, null, 10000, string.Empty))
            {
                form.ShowActivation();
            }

            return 0;
        }

        LauncherOptions options;
        try
        {
            options = new LauncherOptions(args);
        }
        catch (ArgumentException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 2;
        }

        using (var service = new SyncService(options))
        {
            service.Run();
        }

        return 0;
    }
}
