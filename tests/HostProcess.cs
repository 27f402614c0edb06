using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace SqlDebugger.Poc.Extension.Tests
{
    /// <summary>
    /// The Visual Studio stand-in host with the real package, run as the start command runs it,
    /// in its own empty profile folders.
    /// </summary>
    public sealed class HostProcess : IDisposable
    {
        public const string Token = "host-test-token-0123456789";
        /// <summary>
        /// A new GUID per instance keeps hosts that run in the same test session from sharing
        /// profile files.
        /// </summary>
        public readonly string Profile = Path.Combine(Path.GetTempPath(), "sqlwire-host-" + Guid.NewGuid().ToString("N"));
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        public HostProcess() : this("Data Source=127.0.0.1,14330;Initial Catalog=sample;Integrated Security=true;Encrypt=false",
            "SELECT name, email FROM customers ORDER BY id") { }

        internal HostProcess(string? connectionString, string? query = null)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "..", "..", "..", "..", "stubs", "VisualStudio", "bin", "Debug", "net48", "VisualStudio.exe")) + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Profile, "data");
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Profile, "config");
            start.EnvironmentVariables["SQLDEBUG_API_TOKEN"] = Token;
            // Removing the variable first keeps a value inherited from the test runner out of the
            // host when null is passed.
            start.EnvironmentVariables.Remove("SQLDEBUG_CONNECTION_STRING");
            if (connectionString != null) start.EnvironmentVariables["SQLDEBUG_CONNECTION_STRING"] = connectionString;
            if (query != null) start.EnvironmentVariables["SQLDEBUG_QUERY"] = query;
            process = Process.Start(start)!;
            // The handler runs on another thread, so every read and write of the buffer takes the
            // same lock.
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            // The constructor blocks for up to 60 seconds until the SSL line that ends the startup
            // output has printed.
            StartupOutput = WaitFor(0, "Use SSL for Workbench:");
        }

        public string StartupOutput { get; }

        public string DataFolder => Path.Combine(Profile, "data");

        /// <summary>
        /// Types a command and returns what the host printed until the SSL check that ends it, or
        /// until the given text.
        /// </summary>
        public string Run(string command, string until = "Use SSL for Workbench:")
        {
            int from;
            // The offset is taken before the command is written, so the reply cannot land before
            // the point where the search starts.
            lock (output) from = output.Length;
            process.StandardInput.WriteLine(command);
            return WaitFor(from, until);
        }

        private string WaitFor(int from, string marker)
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (DateTime.UtcNow < deadline)
            {
                lock (output)
                {
                    var text = output.ToString(from, output.Length - from);
                    int at = text.IndexOf(marker, StringComparison.Ordinal);
                    // The match counts only once the newline after the marker exists; the result
                    // runs through that newline. For example, a marker at index 10 with the next
                    // newline at 30 returns the first 31 characters.
                    int end = at < 0 ? -1 : text.IndexOf('\n', at);
                    if (end >= 0) return text.Substring(0, end + 1);
                }
                Thread.Sleep(50);
            }
            // The timeout message carries the whole buffer, not just the searched slice, to show
            // everything the host printed.
            lock (output) throw new TimeoutException("The host did not print '" + marker + "':\n" + output);
        }

        public void Dispose()
        {
            try
            {
                process.StandardInput.WriteLine("quit");
                // The host gets 15 seconds to exit after "quit" before it is killed.
                if (!process.WaitForExit(15000)) process.Kill();
            }
            catch (InvalidOperationException) { }
            // IOException is ignored so a file still in use cannot fail the dispose.
            try { Directory.Delete(Profile, true); } catch (IOException) { }
        }
    }
}
