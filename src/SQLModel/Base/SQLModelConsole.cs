using System;
using System.IO;

namespace SQLModel.Base
{
    public enum LogLevel { DEBUG, PROGRESS, WARNING, ERROR }

    public class LogEvent
    {
        public string message;
        public LogLevel level;

        public LogEvent(LogLevel level, string message)
        {
            this.level = level;
            this.message = message;
        }
    }

    public delegate void ConsoleEventHandler(LogEvent e);

    /// <summary>
    /// Where a command's text result goes (Out), and the log that the program listens to (Handler).
    /// </summary>
    public static class SQLModelConsole
    {
        public static TextWriter Out = Console.Out;
        public static event ConsoleEventHandler Handler;

        public static void WriteLog(LogLevel level, string message)
        {
            if (Handler != null)
                Handler(new LogEvent(level, message));
        }
    }

    public static class Parameters
    {
        /// <summary>Set after login from the server: names then match ignoring case.</summary>
        public static bool IgnoreCase = false;

        public static StringComparer Names
        {
            get { return IgnoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal; }
        }
    }

    public class UpgradeOptions
    {
        public bool Full;
        public bool NoTriggers;
        public bool IdxPostXfer;
        public bool ExtractData;
        public bool UseDatabase;
    }
}
