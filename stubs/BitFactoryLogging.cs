// Stand-in for BitFactory.Logging: ConfigLogger writes each entry as one line on the console.
using System;

namespace BitFactory.Logging
{
    public class ConfigLogger
    {
        public static ConfigLogger Instance { get; } = new ConfigLogger();

        public void LogDebug(string category, object entry) { Write("Debug", category, entry); }
        public void LogInfo(string message) { Write("Info", null, message); }
        public void LogInfo(string category, object entry) { Write("Info", category, entry); }
        public void LogWarning(string message) { Write("Warning", null, message); }
        public void LogError(string category, object entry) { Write("Error", category, entry); }
        public void LogCritical(string category, object entry) { Write("Critical", category, entry); }
        public void LogFatal(string category, object entry) { Write("Fatal", category, entry); }

        private static void Write(string severity, string category, object entry)
        {
            var ex = entry as Exception;
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] {3}", DateTime.Now, severity, category,
                ex == null ? entry : ex.GetType().FullName + ": " + ex.Message);
        }
    }
}
