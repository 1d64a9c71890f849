/*
 * Appends timestamped lines to a per-day file in a NetLogs folder under the application base
 * directory, creating the folder when needed; the lock serialises writers within this process.
 */
using System;
using System.IO;

public static class Logger
{
    private static readonly object _lock = new object();

    public static void Log(string message)
    {
        lock (_lock)
        {
            string date = DateTime.Now.ToString("yyyy-MM-dd");
            string logFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NetLogs");
            Directory.CreateDirectory(logFolder);

            string logPath = Path.Combine(logFolder, $"log_{date}.txt");
            File.AppendAllText(logPath, $"{DateTime.Now}: {message}{Environment.NewLine}");
        }
    }
}
