using System;
using System.Globalization;

/// <summary>
/// The start options read from the command line. Each option takes its value as the next argument:
///   --host NAME        the name of the pipe the VBE add-in connects to (default "Program");
///   --mcp-port N       the MCP server's port; 0 (the default) uses the configured port;
///   --worker-port N    a connection id attached at start; 0 (the default) means none.
/// </summary>
internal sealed class LauncherOptions
{
    private string hostName = "Program";
    private int mcpServerPort;
    private int workerPort;

    /// <summary>
    /// Throws ArgumentException for an unknown option, a missing value or a value that is not a
    /// number.
    /// </summary>
    public LauncherOptions(string[] args)
    {
        for (var i = 0; i < args.Length; i++)
        {
            var name = args[i];
            switch (name)
            {
                case "--host":
                    this.hostName = NextValue(args, ref i);
                    break;
                case "--mcp-port":
                    this.mcpServerPort = ParseNumber(name, NextValue(args, ref i));
                    break;
                case "--worker-port":
                    this.workerPort = ParseNumber(name, NextValue(args, ref i));
                    break;
                default:
                    throw new ArgumentException("unknown option: " + args[i]);
            }
        }
    }

    public string GetHostName()
    {
        return this.hostName;
    }

    public int GetMcpServerPort()
    {
        return this.mcpServerPort;
    }

    public int GetWorkerPort()
    {
        return this.workerPort;
    }

    private static string NextValue(string[] args, ref int index)
    {
        if (index + 1 >= args.Length)
        {
            throw new ArgumentException("missing value for " + args[index]);
        }

        index++;
        return args[index];
    }

    private static int ParseNumber(string name, string value)
    {
        int number;
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
        {
            throw new ArgumentException(name + " needs a number: " + value);
        }

        return number;
    }
}
