using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace OpcServerProxy.Tests
{
    // Runs OpcServerProxy.exe under Mono as the README starts it, and collects what it prints.
    public sealed class ServiceProcess : IDisposable
    {
        public static readonly string OutputDirectory = AppDomain.CurrentDomain.BaseDirectory;

        private readonly StringBuilder output = new StringBuilder();
        private readonly Process process;

        public ServiceProcess(string directory)
        {
            process = new Process { StartInfo = new ProcessStartInfo("mono", "OpcServerProxy.exe") { WorkingDirectory = directory, UseShellExecute = false, RedirectStandardOutput = true } };
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        public bool WaitFor(string text)
        {
            return Within(30, () => Output.Contains(text));
        }

        // Checks the condition every 100 ms until it holds or the seconds are up; true when it held.
        public static bool Within(int seconds, Func<bool> condition)
        {
            for (int i = 0; i < seconds * 10 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        // Ctrl+C, then the exit code.
        public int Stop()
        {
            Process.Start("kill", "-INT " + process.Id).WaitForExit();
            return WaitForExit();
        }

        // Waits up to 30 s for the exit (ExitCode throws when it has not come), then the exit code.
        public int WaitForExit()
        {
            if (process.WaitForExit(30000))
                process.WaitForExit();
            return process.ExitCode;
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
            process.Dispose();
        }
    }
}
