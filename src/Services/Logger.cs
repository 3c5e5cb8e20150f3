/*
 * Appends timestamped, level-tagged lines to a log file named by date and echoes each line to the
 * console. Initialize runs lazily on the first Log call if no caller ran it earlier; once a file
 * is chosen, later Initialize calls do nothing.
 */
using System;
using System.IO;

namespace ReactFast.Services
{
    public static class Logger
    {
        private static readonly object _lock = new();
        private static string? _logFile;

        public static void Initialize(string? logDirectory = null)
        {
            if (_logFile != null) return;

            if (logDirectory == null)
                logDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ReactFast", "Logs");

            Directory.CreateDirectory(logDirectory);
            // The date in the file name is taken once, at initialization, so the process keeps
            // writing to that file.
            _logFile = Path.Combine(logDirectory, $"ReactFast_{DateTime.Now:yyyyMMdd}.log");
        }

        public static void Log(LogLevel level, string message, Exception? exception = null)
        {
            Initialize();
            var time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            // Padding to seven characters lines up the message column across level names such as
            // Info and Warning.
            var levelStr = level.ToString().PadRight(7);
            var logEntry = $"[{time}] [{levelStr}] {message}";
            if (exception != null)
                logEntry += $"\n{exception}";

            // The lock serializes appends from concurrent threads; any file or console failure is
            // swallowed, so logging never throws into the caller.
            lock (_lock)
            {
                try
                {
                    if (_logFile != null)
                        File.AppendAllText(_logFile, logEntry + Environment.NewLine);
                    Console.WriteLine(logEntry);
                }
                catch { }
            }
        }

        public static void Info(string message) => Log(LogLevel.Info, message);
        public static void Warning(string message, Exception? ex = null) => Log(LogLevel.Warning, message, ex);
        public static void Error(string message, Exception? ex = null) => Log(LogLevel.Error, message, ex);
        public static void Debug(string message) => Log(LogLevel.Debug, message);
    }
}
