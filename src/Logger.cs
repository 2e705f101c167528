/*
 * Appends timestamped, level-tagged lines to a log file beside the executable, reopening the file
 * for each message so no stream is held between calls.
 */
using System;
using System.IO;

namespace AlmeVex
{
    internal static class Logger
    {
        /// <summary>
        /// Resolved once, against the application's base directory rather than the current working
        /// directory.
        /// </summary>
        private static readonly string LogFile =
            Path.Combine(AppContext.BaseDirectory, "UpdatePdfTools.log");

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Error(string message)
        {
            Write("ERREUR", message);
        }

        private static void Write(string level, string message)
        {
            File.AppendAllText(
                LogFile,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}");
        }
    }
}
