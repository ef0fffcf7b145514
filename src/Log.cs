/*
 * Writes log lines in the form "timestamp [LEVEL] message" to a file in Paths.DataDir. The public
 * methods differ only in the level tag and, for Error, the appended exception text.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace TalbeRa
{
    /// <summary>
    /// Appends timestamped lines to tray.log in the data folder. Never throws: a line that
    /// cannot be written is dropped.
    /// </summary>
    internal static class Log
    {
        public const string FileName = "tray.log";

        private static readonly object Gate = new object();

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Warn(string message)
        {
            Write("WARN", message);
        }

        public static void ErrorText(string message)
        {
            Write("ERROR", message);
        }

        public static void Error(string message, Exception exception)
        {
            // String concatenation uses the exception's ToString, so type, message and stack trace
            // are all logged.
            Write("ERROR", exception == null ? message : message + ": " + exception);
        }

        private static void Write(string level, string message)
        {
            try
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                    + " [" + level + "] " + message + Environment.NewLine;
                // The lock keeps lines from different threads of this process from interleaving.
                // Paths.DataDir creates the folder when it is missing.
                lock (Gate)
                {
                    File.AppendAllText(Path.Combine(Paths.DataDir, FileName), line, new UTF8Encoding(false));
                }
            }
            catch
            {
            }
        }
    }
}
