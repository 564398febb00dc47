using System;
using System.IO;
using System.Text;

/// <summary>
/// Writes timestamped lines to the console. Initialize sets up the console writer once per
/// process; a later call keeps the writer in place.
/// </summary>
internal static class Logger
{
    private static readonly object writeLock = new object();
    private static bool initialized;

    public static void Initialize(int bufferSize)
    {
        lock (writeLock)
        {
            if (initialized)
            {
                return;
            }

            initialized = true;
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false), bufferSize) { AutoFlush = true });
        }
    }

    public static void Info(string message)
    {
        Write("INFO", message);
    }

    public static void Warn(string message)
    {
        Write("WARN", message);
    }

    private static void Write(string level, string message)
    {
        lock (writeLock)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
        }
    }
}
